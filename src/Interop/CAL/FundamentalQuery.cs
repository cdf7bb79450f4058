using System;
using System.Globalization;
using System.Linq;

using QuadaRo.MarketData.Common;

namespace QuadaRo.MarketData.Interop.CAL
{
    internal class FundamentalQuery
    {
        public static string BuildFieldIdentifiersQuery(System.Globalization.CultureInfo culture,
                                                        System.Globalization.RegionInfo region)
        {
            var cql = string.Format("REQUEST {0},{1},{2},{3},{4},{5},{6} FROM FUNDAMENTAL", 210, 257, 548, 272, 509, 542, 544);

            if (culture != null || region != null)
            {
                var lcid = LocaleId.GetLCID(culture);
                var country = region != null ? region.TwoLetterISORegionName : new System.Globalization.RegionInfo(lcid).TwoLetterISORegionName;
                cql += string.Format(" WHERE {0}=\"{1}\" AND {2}=\"{3}\"", 13, lcid, 511, country);
            }

            return cql;
        }

        public static string BuildQuery(string symbol, System.Collections.Generic.IList<uint> fields,
                                        FundamentalQueryCriteria criteria)
        {
            var symbolsFieldIds = string.Empty;
            var requestedFieldIds = string.Empty;

            var allfieldsIds = fields.ToList();
            allfieldsIds.Insert(0, 211);
            allfieldsIds.Insert(0, 210);
            
            foreach (var fieldId in allfieldsIds)
            {
                uint id = fieldId;
                switch (id)
                {
                    case 210:
                    case 211:
                        requestedFieldIds += fieldId;
                        requestedFieldIds += ",";
                        break;
                    default:
                        requestedFieldIds += fieldId;
                        requestedFieldIds += ",";
                        symbolsFieldIds += fieldId;
                        symbolsFieldIds += ",";
                        break;
                }
            }

            symbolsFieldIds = symbolsFieldIds.Remove(symbolsFieldIds.LastIndexOf(','));
            requestedFieldIds = requestedFieldIds.Remove(requestedFieldIds.LastIndexOf(','));

            var cql = string.Format("REQUEST {0} FROM FUNDAMENTAL WHERE {1}=\"{2}\"", requestedFieldIds, 31, symbol);
            string tmp;

            // Adding date filter
            if (criteria.StartDate != null || criteria.EndDate != null)
            {
                tmp = string.Format(" AND {0}=\"{1}\"", 510, symbolsFieldIds);
                cql += tmp;

                if (criteria.StartDate != null)
                {
                    tmp = string.Format(" AND {0}=\"{1}\"", 276,
                                        criteria.StartDate.Value.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
                    cql += tmp;
                }
                if (criteria.EndDate != null)
                {
                    tmp = string.Format(" AND {0}=\"{1}\"", 228,
                                        criteria.EndDate.Value.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
                    cql += tmp;
                }
            }

            // Appending additional criteria that is not already included in default locale.
            if (LocaleId.GetLCID(criteria.Culture) != 1033)
            {
                tmp = String.Format(" AND {0}=\"{1}\"", 13, LocaleId.GetLCID(criteria.Culture));
                cql += tmp;
            }

            return cql;
        }
    }
}
