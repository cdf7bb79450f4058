/*
 * Builds a SYMBOL_LIST request for one list type, asking for category names, list id, type name
 * and hot-list criteria.
 */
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
                (int)CALField.SymbolListCategoryName, (int)CALField.SymbolListSubcategoryName, (int)CALField.SymbolListRootCategoryName,
                (int)CALField.ListID, (int)CALField.SymbolListTypeName, (int)CALField.HotListCriteriaName, (int)CALField.HotListCriteriaFormat,
                (int)CALField.Type, (int)listType);

            // The culture and region filters are independent here: either one, both or neither may
            // be added, and the country is never derived from the culture.
            if (culture != null)
            {
                cql += string.Format(" AND {0}=\"{1}\"", (int)CALField.LCID, LocaleId.GetLCID(culture));
            }

            if (region != null)
            {
                cql += string.Format(" AND {0}=\"{1}\"", (int)CALField.QueryCountryFilter, region.TwoLetterISORegionName);
            }

            return cql;
        }
    }
}
