/*
 * Builds the text queries sent to CAL for quotes: ADVISE and REQUEST against SYMBOL_DATA for one
 * symbol, and ADVISE against SYMBOL_LIST for hot lists. Field lists come from
 * FullQuoteFieldListBuilder and are narrowed to the non-extended fields unless the
 * IncludeExtendedFields app setting is true. Each query is a comma-joined id list followed by
 * WHERE clauses of the form id="value". Optional AND clauses for locale id, customer id and scan
 * filter are appended in a fixed order. Symbol and list ids are inserted verbatim between quotes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuadaRo.MarketData.Common;

namespace QuadaRo.MarketData.Interop.CAL
{
    internal static class FullQuoteQuery
    {
        /// <summary>
        /// As a public static field, the delegate can be reassigned. Every query build invokes it
        /// again, so the default reads app settings each time.
        /// </summary>
        public static Func<bool> IncludeExtendedFields = GetIncludeExtendedFieldsSetting;

        private static bool GetIncludeExtendedFieldsSetting()
        {
            string fieldsSetting = System.Configuration.ConfigurationManager.AppSettings["IncludeExtendedFields"];
            // A missing key counts as false. Any value Boolean.Parse rejects, such as "yes",
            // throws FormatException out of the query builder.
            return Boolean.Parse(fieldsSetting ?? "false");
        }

        public static string BuildAdviseQuery(string symbol,
                                              System.Globalization.CultureInfo culture = null, uint customerId = 0)
        {
            if (IncludeExtendedFields())
            {
                var fields = FullQuoteFieldListBuilder.GetFieldsByCulture(culture);
                return BuildAdviseQuery(symbol, fields, culture, customerId);
            }
            else
            {
                var fields = FullQuoteFieldListBuilder.GetNonExtendedFieldsByCulture(culture);
                return BuildAdviseQuery(symbol, fields, culture, customerId);
            }
        }

        /// <summary>
        /// Null Fields falls back to the setting-driven field list. Explicit Fields are converted
        /// to ids and used without the extended-field filter.
        /// </summary>
        public static string BuildAdviseQuery(string symbol, QuoteQueryCriteria quoteCriteria)
        {
            if (quoteCriteria.Fields == null)
                return BuildAdviseQuery(symbol, quoteCriteria.Culture, quoteCriteria.CustomerId);

            return BuildAdviseQuery(symbol, FullQuoteFieldListBuilder.ToFieldIdList(quoteCriteria.Fields), quoteCriteria.Culture, quoteCriteria.CustomerId);
        }

        public static string BuildAdviseQuery(string symbol, List<string> fields,
                                              System.Globalization.CultureInfo culture = null, uint customerId = 0)
        {
            // For fields 4 and 12 and symbol ABC, the text is ADVISE 4,12 FROM SYMBOL_DATA WHERE
            // n="ABC", where n is the integer value of CALField.QuadaRoSymbol; the culture and
            // customer clauses follow.
            var query = "ADVISE " + string.Join(",", fields.ToArray()) + " FROM SYMBOL_DATA WHERE " +
                       ((int)CALField.QuadaRoSymbol) + "=\"" + symbol + "\"";

            if (culture != null)
                query += String.Format(" AND {0}=\"{1}\"",
                                       (int)CALField.DataFeedLCID,
                                       LocaleId.GetLCID(culture));
            
            // Customer id 0 means no customer, so no clause is added.
            if (customerId > 0)
                query += string.Format(" AND {0}=\"{1}\"",
                                       (int) CALField.CustomerID, customerId);

            return query;
        }

        public static string BuildRequestQuery(string symbol, uint customerId = 0)
        {
            return BuildRequestQuery(symbol, FullQuoteFieldListBuilder.AllFieldIDs, customerId);
        }


        /// <summary>
        /// With extended fields off, the requested ids are intersected with the non-extended set.
        /// Intersect keeps the order of the requested list and drops duplicates.
        /// </summary>
        public static string BuildRequestQuery(string symbol, CALField[] fields, uint customerId = 0)
        {
            if (IncludeExtendedFields())
            {
                return BuildRequestQuery(symbol, FullQuoteFieldListBuilder.ToFieldIdList(fields), customerId);
            }
            else
            {
                return BuildRequestQuery(symbol, FullQuoteFieldListBuilder.ToFieldIdList(fields).Intersect(FullQuoteFieldListBuilder.FieldIDsExcludingExtendedFields).ToList(), customerId);                
            }
        }
        public static string BuildRequestQuery(string symbol, List<string> fields, uint customerId = 0)
        {

            var query = "REQUEST " + string.Join(",", fields.ToArray()) + " FROM SYMBOL_DATA WHERE " +
                       ((int)CALField.QuadaRoSymbol) + "=\"" + symbol + "\"";
            // The customer field is cast to uint here and to int in the ADVISE builder; both print
            // the same digits for non-negative enum values.
            if ( customerId > 0 )
                query += string.Format(" AND {0}=\"{1}\"", ((uint) CALField.CustomerID), customerId);

            return query;
        }

        public static string BuildHotListQuery(string listId, int count, CultureInfo culture, List<ScanCriteria> filter = null)
        {
            List<string> fields;
            if (IncludeExtendedFields())
            {
                fields = FullQuoteFieldListBuilder.GetFieldsByCulture(culture);
            }
            else
            {
                fields = FullQuoteFieldListBuilder.GetNonExtendedFieldsByCulture(culture);                
            }

            var query = "ADVISE " + string.Join(",", fields.ToArray()) + " FROM SYMBOL_LIST WHERE ";

            // The first clause fixes the scan operator to SORT BY.
            query += string.Format("{0}=\"{1}\"",(int)CAL.CALField.ScanOperator, (int)SortOperatorFields.SCAN_SORT_BY); //set to SORT BY operator
            int topNumber;

            // count is rounded up to the next of 25, 50, 75 or 100 and capped at 100: 30 gives 50,
            // zero or a negative count gives 25, and 150 gives 100.
            if (count <= 25)
            {
                topNumber = 25;
            }
            else if (count <= 50)
            {
                topNumber = 50;
            }
            else if (count <= 75)
            {
                topNumber = 75;        
            }
            else
            {
                topNumber = 100;        
            }

            query += string.Format(" AND {0}=\"{1}\"", (int)CAL.CALField.ScanCriteria, topNumber);//Number of symbols to receive

            query += string.Format(" AND {0}=\"{1}\"", ((int)CAL.CALField.ScanInternalNumber), listId);//Internal Number ID 

            if (culture != null)
                query += String.Format(" AND {0}=\"{1}\"",
                                       (int)CALField.DataFeedLCID,
                                       LocaleId.GetLCID(culture));

            // A null filter adds no clause; an empty list still adds one with whatever
            // GenerateScanCriterias returns for it.
            if (filter != null)
            {

                query += string.Format(" AND {0}=\"{1}\"", (int)CALField.ScanFilterCriteria,
                                       ScanQuery.GenerateScanCriterias(filter));
            }
            return query;
        }
    }
}
