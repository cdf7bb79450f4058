using System.Diagnostics.Contracts;

using System.Globalization;

using QuadaRo.MarketData.Common;

namespace QuadaRo.MarketData.Interop.CAL
{
    static class SymbolListQuery
    {
        public static string ByType(SymbolListType listType, CultureInfo culture, RegionInfo region)
        {
            var cql = string.Format("REQUEST {0},{1},{2},{3},{4},{5},{6} FROM SYMBOL_LIST WHERE {7}=\"{8}\"",
                418, 420, 427, 359, 364, 42, 43, 366, (int)listType);

            if (culture != null)
            {
                cql += string.Format(" AND {0}=\"{1}\"", 13, LocaleId.GetLCID(culture));
            }

            if (region != null)
            {
                cql += string.Format(" AND {0}=\"{1}\"", 511, region.TwoLetterISORegionName);
            }

            return cql;
        }
    }
}
