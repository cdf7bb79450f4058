/*
 * Turns the CALFieldAttribute markings on a type's properties into CAL field ids. GetFieldIDs
 * scans public and non-public instance properties and collects each attribute's FieldValue as an
 * int, in reflection order and keeping duplicates. The generic helper sorts those ids ascending
 * and joins them with commas: ids 30, 4 and 12 give "4,12,30", and a type with none gives an empty
 * string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace QuadaRo.MarketData.Interop.CAL
{
    internal static class CALFieldBuilder
    {

        public static List<int> GetFieldIDs (Type T)
        {
            List<int> interestedFields = new List<int> { };
            foreach (PropertyInfo prop in T.GetProperties(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                CALFieldAttribute val = Attribute.GetCustomAttribute(prop, typeof(CALFieldAttribute)) as CALFieldAttribute;
                
                if (val != null)
                {
                    
                    interestedFields.Add((int)val.FieldValue);
                }
                
            }
            return interestedFields;
        }

        public static string GetCalFieldsAsCommaDelimitedString<T>()
        {
            var fieldIDs = from x in GetFieldIDs(typeof(T))
                           orderby x
                           select x.ToString();

            var fields = fieldIDs.ToArray();
            var result = String.Join(",", fields);
            
            return result;
        }
        
    }
}
