/*
 * Builds request strings for the FUNDAMENTAL source. One kind asks for the catalog of fundamental
 * fields (id, groups, attributes, names, description) and can be narrowed by locale and country.
 * The other fetches chosen field values for one symbol, with an optional history date range and
 * locale. Both methods are static and keep no state. Field ids are CALField values written as
 * integers, and filter values are placed between double quotes.
 */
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
            var cql = string.Format("REQUEST {0},{1},{2},{3},{4},{5},{6} FROM FUNDAMENTAL",
                                    (int)CALField.FieldId, (int)CALField.FundamentalGroup, (int)CALField.FundamentalGroupEx, (int)CALField.FundamentalAttributes,
                                    (int)CALField.FundamentalName, (int)CALField.FundamentalNameEx, (int)CALField.FundamentalDescriptionEx);

            // Supplying either argument adds both the LCID and the country filter together, never
            // just one of them.
            if (culture != null || region != null)
            {
                var lcid = LocaleId.GetLCID(culture);
                // With no region, the country comes from the culture's LCID, so a neutral or
                // unknown LCID makes the RegionInfo constructor throw ArgumentException.
                var country = region != null ? region.TwoLetterISORegionName : new System.Globalization.RegionInfo(lcid).TwoLetterISORegionName;
                cql += string.Format(" WHERE {0}=\"{1}\" AND {2}=\"{3}\"", (int)CALField.LCID, lcid, (int)CALField.QueryCountryFilter, country);
            }

            return cql;
        }

        public static string BuildQuery(string symbol, System.Collections.Generic.IList<uint> fields,
                                        FundamentalQueryCriteria criteria)
        {
            var symbolsFieldIds = string.Empty;
            var requestedFieldIds = string.Empty;

            // ToList copies the ids, so the caller's list is not changed. After the two inserts
            // the order is FieldId, FieldDescription, then the caller's fields; for fields [100,
            // 200] the requested list becomes FieldId,FieldDescription,100,200.
            var allfieldsIds = fields.ToList();
            allfieldsIds.Insert(0, (uint)CALField.FieldDescription);
            allfieldsIds.Insert(0, (uint)CALField.FieldId);
            
            foreach (var fieldId in allfieldsIds)
            {
                // The two identifier fields go only into the requested list. Every other id also
                // goes into symbolsFieldIds, which later feeds the history filter; from the
                // example above, symbolsFieldIds ends up as "100,200".
                switch (fieldId)
                {
                    case (uint)CALField.FieldId:
                    case (uint)CALField.FieldDescription:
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

            // This trims the trailing comma. It needs at least one id other than FieldId and
            // FieldDescription in fields; otherwise symbolsFieldIds stays empty, LastIndexOf
            // returns -1 and Remove throws.
            symbolsFieldIds = symbolsFieldIds.Remove(symbolsFieldIds.LastIndexOf(','));
            requestedFieldIds = requestedFieldIds.Remove(requestedFieldIds.LastIndexOf(','));

            var cql = string.Format("REQUEST {0} FROM FUNDAMENTAL WHERE {1}=\"{2}\"", requestedFieldIds, (int)CALField.Symbol, symbol);
            string tmp;

            // Adding date filter
            if (criteria.StartDate != null || criteria.EndDate != null)
            {
                // The history filter names only the value fields, not the identifier fields. It is
                // sent only when at least one of the two dates is set, and either bound may be
                // left open.
                tmp = string.Format(" AND {0}=\"{1}\"", (int)CALField.HistoricalFields, symbolsFieldIds);
                cql += tmp;

                if (criteria.StartDate != null)
                {
                    // Dates are formatted as zero-padded month, day and four-digit year with the
                    // invariant culture, so the separator is always '/' whatever the machine's
                    // culture is.
                    tmp = string.Format(" AND {0}=\"{1}\"", (int)CALField.StartDate,
                                        criteria.StartDate.Value.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
                    cql += tmp;
                }
                if (criteria.EndDate != null)
                {
                    tmp = string.Format(" AND {0}=\"{1}\"", (int)CALField.LastDate,
                                        criteria.EndDate.Value.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
                    cql += tmp;
                }
            }

            // Appending additional criteria that is not already included in default locale.
            if (LocaleId.GetLCID(criteria.Culture) != (int)LocaleIdentifier.EnglishUS)
            {
                // English (US) is the server's default locale, so an LCID filter is added only for
                // other cultures.
                tmp = String.Format(" AND {0}=\"{1}\"", (int)CALField.LCID, LocaleId.GetLCID(criteria.Culture));
                cql += tmp;
            }

            return cql;
        }
    }
}
