/*
 * Builds CAL query strings of the form "ADVISE|REQUEST field-ids FROM table WHERE id=\"value\" AND
 * ...". Every field and filter is written as the numeric value of its CALField or enum member. The
 * default field list comes from reflection over the CALField attributes on Symbol, and it includes
 * DescriptionEx only when a culture asks for Unicode text. The criteria-based CQLQuery either
 * builds an ADVISE over SYMBOL_LIST with one AND clause per active criterion, or sends an exact
 * option-symbol match to a REQUEST over SYMBOL_DATA.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using QuadaRo.MarketData.Common;

namespace QuadaRo.MarketData.Interop.CAL
{
    static class SymbolQuery
    {
        public static string AdviseByListId(string listId, SymbolListType type, System.Globalization.CultureInfo culture)
        {
            // A culture switches the description field from Description to DescriptionEx and adds
            // an LCID clause, so localized lists return the Unicode description.
            var query = string.Format("ADVISE {0},{1},{2} FROM SYMBOL_LIST WHERE {3}=\"{4}\" AND {5}=\"{6}\"", (int)CALField.DisplayName, (int)CALField.Symbol, culture != null ? (int)CALField.DescriptionEx : (int)CALField.Description, (int)CALField.Type, (int)type, (int)CALField.ListID, listId);
            if (culture != null)
                query += string.Format(" AND {0}=\"{1}\"", (int)CALField.LCID, Common.LocaleId.GetLCID(culture));
            return query;
        }
        public static string AdviseByCategory(string symbol)
        {
            // This requests all default Symbol fields except DescriptionEx, and filters
            // SYMBOL_DATA on the Symbol field only.
            List<int> fieldIDs = GetFieldIDs();
            List<string> fields = fieldIDs.ConvertAll(x => x.ToString());
            var query = "ADVISE " + string.Join(",", fields.ToArray()) + " " + string.Format("FROM SYMBOL_DATA WHERE {0}=\"{1}\"", (int)CALField.Symbol, symbol);
            return query;
        }
        public static string CQLQuery(string searchString, System.Globalization.CultureInfo culture = null)
        {
            // A culture both adds DescriptionEx to the field list and restricts results by LCID.
            var isUnicode = culture != null;
            List<int> fieldIDs = GetFieldIDs(isUnicode);
            List<string> fields = fieldIDs.ConvertAll(x => x.ToString());

            // searchString is appended after WHERE as it is, so it must already be a complete
            // condition.
            var query = "ADVISE " + string.Join(",", fields.ToArray()) + " FROM SYMBOL_LIST WHERE " + searchString;
            var localeClause = " AND {0}=\"{1}\"";
            if (culture != null)
                query += string.Format(localeClause, (int)CALField.LCID, Common.LocaleId.GetLCID(culture));
            return query;
        }
        public static string CQLQuery(string searchString, SymbolLookupCriteria criteria, System.Globalization.CultureInfo culture, System.Globalization.RegionInfo region)
        {
            var andClause = " AND {0}=\"{1}\"";
            // An exact symbol match on a future, stock or index option, outside an option-chain
            // lookup, is answered by a single-symbol request. None of the list filters below apply
            // to it, but the LCID clause at the end still does.
            var isOptionSymbolQuery = criteria.Type != SymbolLookupType.OptionChains && (criteria.Category == SymbolCategory.FUTUREOPTION || criteria.Category == SymbolCategory.STOCKOPTION || criteria.Category == SymbolCategory.INDEXOPTION) && criteria.ExactMatch && criteria.Field == LookupField.Symbol;
            string query;
            if (isOptionSymbolQuery)
            {
                query = CQLOptionSymbolQuery(searchString, criteria);
            }
            else
            {
                // This uses only the caller's criteria.Fields; no default field list is
                // substituted on this path.
                query = "ADVISE " + string.Join(",", Array.ConvertAll(criteria.Fields.ToArray(), x => (int)x)) + " FROM SYMBOL_LIST WHERE ";
                var posClause = "{0}=\"{1}\"";
                // Only Symbols and OptionChains are passed through as the Type value. Every other
                // lookup type is sent as All.
                switch (criteria.Type)
                {
                    case SymbolLookupType.Symbols:
                    case SymbolLookupType.OptionChains:
                        query += string.Format(posClause, (int)CALField.Type, (int)criteria.Type);
                        break;
                    default:
                        query += string.Format(posClause, (int)CALField.Type, (int) SymbolLookupType.All);
                        break;
                }
                if (criteria.Field == LookupField.Description)
                {
                    query += string.Format(andClause, (int)CALField.Description, searchString);
                }
                else
                { //criteria.Field == LookupField.Symbol
                    // Option-chain lookups search on the underlying symbol rather than the
                    // option's own symbol.
                    query += string.Format(andClause, criteria.Type == SymbolLookupType.OptionChains ? (int)CALField.UnderlyingSymbol : (int)CALField.Symbol, searchString);
                }

                query += string.Format(andClause, (int)CALField.Category, (int)criteria.Category);

                if (criteria.ExactMatch)
                {
                    query += string.Format(andClause, (int)CALField.ExactMatch, 1);
                }

                if (criteria.IncludeNoLongerTrading)
                {
                    // Including symbols that no longer trade adds two clauses: the
                    // no-longer-produced flag and a mapping flow status of 1.
                    query += string.Format(andClause, (int)CALField.FlowNoLongerProducedBySource, 1);
                    //Only return these symbols if they are flowing
                    query += string.Format(andClause, (int)CALField.MappingFlowStatus, 1);
                }
                if (criteria.OptionableOnly)
                {
                    query += string.Format(andClause, (int)CALField.Optionable, 1);
                }
                if (criteria.Filter != LookupFilter.None)
                {
                    query += string.Format(andClause, (int)CALField.Filter, (int)criteria.Filter);
                }

                // Option-chain clauses apply only to OptionChains lookups. For both expirations
                // and strikes, an explicit value wins over a range, a range needs both bounds, and
                // otherwise all expirations or all strikes are requested.
                if (criteria.Type == SymbolLookupType.OptionChains)
                {
                    if (criteria.Mask != Common.OptionChainMask.Neither)
                    {
                        query += string.Format(andClause, (int)CALField.OptionChainMask, (int)criteria.Mask.Value);
                    }

                    if (criteria.oType != null)
                    {
                        query += string.Format(andClause, (int)CALField.OptionType, (int)criteria.oType);
                    }

                    if (criteria.Expirations != null)
                    {
                        query += string.Format(andClause, (int)CALField.CQLOptionChainExpirations, criteria.Expirations.Value);
                    }
                    else if (criteria.ExpirationDateBelow != null && criteria.ExpirationDateAbove != null)
                    {
                        // Range dates are written as MM/dd/yyyy with the invariant culture, so the
                        // query text does not depend on the current culture.
                        query += string.Format(andClause, (int)CALField.CQLOptionChainExpirationDateBelow, criteria.ExpirationDateBelow.Value.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture));
                        query += string.Format(andClause, (int)CALField.CQLOptionChainExpirationDateAbove, criteria.ExpirationDateAbove.Value.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        query += string.Format(andClause, (int)CALField.CQLOptionChainExpirations, (int)OptionChainExpiration.Both);
                    }

                    if (criteria.Strikes != null)
                    {
                        query += string.Format(andClause, (int)CALField.CQLOptionChainStrikes, criteria.Strikes.Value);
                    }
                    else if (criteria.StrikesBelow != null && criteria.StrikesAbove != null)
                    {
                        query += string.Format(andClause, (int)CALField.CQLOptionChainStrikesBelow, criteria.StrikesBelow.Value);
                        query += string.Format(andClause, (int)CALField.CQLOptionChainStrikesAbove, criteria.StrikesAbove.Value);
                    }
                    else
                    {
                        query += string.Format(andClause, (int)CALField.CQLOptionChainStrikes, (int)OptionChainStrikes.All); //All
                    }
                }

                if (region != null)
                {
                    // The region is written as its two-letter ISO code, such as "US".
                    query += string.Format(andClause, (int)CALField.QueryCountryFilter, region.TwoLetterISORegionName);
                }
            }

            // This clause is added on both paths, including the option-symbol request.
            if (culture != null)
                query += string.Format(andClause, (int)CALField.LCID, Common.LocaleId.GetLCID(culture));
            return query;
        }

        /// <summary>
        /// Uses REQUEST instead of ADVISE against SYMBOL_DATA. When criteria.Fields is empty, it
        /// falls back to the default Symbol fields without DescriptionEx.
        /// </summary>
        private static string CQLOptionSymbolQuery(string searchString, SymbolLookupCriteria criteria)
        {
            string fieldsString;
            if (criteria.Fields.Any())
            {
                fieldsString = string.Join(",", Array.ConvertAll(criteria.Fields.ToArray(), value => (int)value));
            }
            else
            {
                fieldsString = string.Join(",", GetFieldIDs().ConvertAll(x => x.ToString()).ToArray());
            }
            var query = string.Format("REQUEST {0} FROM SYMBOL_DATA WHERE {1}=\"{2}\"", fieldsString, (int)CALField.Symbol, searchString);

            return query;
        }

        /// <summary>
        /// Collects the field id of each Symbol property that has a CALField attribute, in the
        /// order reflection returns the properties. DescriptionEx is kept only when allowUnicode is
        /// true.
        /// </summary>
        static List<int> GetFieldIDs(bool allowUnicode = false)
        {
            List<int> fieldIDs = new List<int>();
            foreach (PropertyInfo prop in typeof(Symbol).GetProperties())
            {
                var attribute = Attribute.GetCustomAttribute(prop, typeof(CALFieldAttribute)) as CALFieldAttribute;
                if (attribute != null)
                {
                    var value = attribute.FieldValue;
                    if (value == CALField.DescriptionEx)
                    {
                        if (allowUnicode)
                            fieldIDs.Add((int)attribute.FieldValue);
                        continue;
                    }

                    fieldIDs.Add((int) attribute.FieldValue);
                }
            }

            return fieldIDs;
        }
    }
}
