using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace QuadaRo.MarketData.Interop.CAL
{
    static class Utilities
    {
        /// <summary>
        /// Maps the field id of each CALField property of T to the property.
        /// </summary>
        public static Dictionary<int, PropertyInfo> BuildFieldLookupDictionary<T>()
        {
            // Casting each uint key to int keeps keys distinct, so ToDictionary never meets a
            // duplicate.
            return News.NewsExtensions.BuildFieldLookupDictionary(typeof(T)).ToDictionary(f => (int)f.Key, f => f.Value);
        }
    }
}
