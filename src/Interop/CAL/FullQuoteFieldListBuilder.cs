/*
 * Builds the lists of CAL field ids that are requested for full quotes, once per process and
 * stored as strings. It reads the CALFieldAttribute on each FullQuote property and keeps four
 * variants: plain or Unicode ids, each with or without extended fields. Init must run before any
 * list is built because the ExcludeJapaneseFields flag it sets decides whether blacklisted fields
 * are dropped. Callers then pick a prebuilt list by culture.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Reflection;
using QuadaRo.MarketData.Common;
using QuadaRo.MarketData.Interop.CAL.Extensions;

namespace QuadaRo.MarketData.Interop.CAL
{
    /// <summary>
    /// This is a convenience class that holds onto the list of fields required to pass to Real Time Quotes
    /// </summary>
    internal static class FullQuoteFieldListBuilder
    {
        /// <summary>
        /// Blacklisted CAL fields, left out when Japanese quote fields are excluded
        /// </summary>
        internal static readonly IEnumerable<CALField> SometaroBlackListedFields = new[]{
             CALField.BarConversionWinning 
             , CALField.BarConversionLoosing 
        };

        /// <summary>
        /// Built by the static constructor and never rebuilt, so configuration changes made after
        /// type initialization have no effect.
        /// </summary>
        public static readonly List<string> AllFieldIDs;
        public static readonly List<string> UnicodeFieldIDs;
        public static readonly List<string> FieldIDsExcludingExtendedFields;
        public static readonly List<string> UnicodeFieldIDsExcludingExtendedFields;

        /// <summary>
        /// Set only by Init and read by both list builders during static construction.
        /// </summary>
        internal static bool ExcludeJapaneseFields { get; private set; }

        static FullQuoteFieldListBuilder()
        {
            // Must come before the list builds below; otherwise the blacklist filter would read
            // the default false.
            Init();
            AllFieldIDs = GetFieldIdList().ConvertAll(x => x.ToString());
            UnicodeFieldIDs = GetFieldIdList(true).ConvertAll(x => x.ToString());
            FieldIDsExcludingExtendedFields = GetFieldIDsExcludingExtendedFields().ConvertAll(x => x.ToString());
            UnicodeFieldIDsExcludingExtendedFields = GetFieldIDsExcludingExtendedFields(true).ConvertAll(x => x.ToString());
        }

        private static void Init()
        {
            bool exclude = false;
            try
            {
                // A missing, empty or unparseable setting leaves exclude false, and any exception
                // while reading configuration is swallowed with the same result.
                var flag = System.Configuration.ConfigurationManager.AppSettings["ExcludeJapaneseQuoteFields"];
                if (!string.IsNullOrEmpty(flag))
                    bool.TryParse(flag, out exclude);
            }
            catch
            {
                // ignored
            }
            ExcludeJapaneseFields = exclude;
        }

        public static List<string> GetFieldsByCulture(CultureInfo culture)
        {
            // Any non-null culture selects the Unicode ids; the culture's value is not otherwise
            // used.
            return culture != null ? UnicodeFieldIDs : AllFieldIDs;
        }

        public static List<string> GetNonExtendedFieldsByCulture(CultureInfo culture)
        {
            return culture != null ? UnicodeFieldIDsExcludingExtendedFields : FieldIDsExcludingExtendedFields;
        }

        /// <summary>
        /// Writes each enum member as its numeric value, so a field whose value is 25 becomes "25";
        /// a null array gives an empty list.
        /// </summary>
        public static List<string> ToFieldIdList(this CALField[] fields)
        {
            if (fields == null)
                return new List<string>();

            return (fields.Select(p => ((int) p).ToString())).ToList();
        }

        private static List<int> GetFieldIdList(bool useUnicodeFields = false)
        {
            List<int> retVal = new List<int>();
            // The resulting order follows GetProperties, which reflection does not guarantee to be
            // stable.
            foreach (PropertyInfo info in typeof(FullQuote).GetProperties())
            {
                CALFieldAttribute attrib =
                    Attribute.GetCustomAttribute(info, typeof(CALFieldAttribute)) as CALFieldAttribute;
                if (attrib != null)
                {
                    // Blacklisted fields are skipped only when the exclusion flag is on and are
                    // compared by their plain FieldValue.
                    if (!ExcludeJapaneseFields || !SometaroBlackListedFields.Contains(attrib.FieldValue))
                    {
                        if (useUnicodeFields)
                        {
                            // A UnicodeField of 0 means the property has no Unicode variant, so
                            // the plain field id is used instead.
                            var field = attrib.UnicodeField != 0 ? attrib.UnicodeField : attrib.FieldValue;
                            retVal.Add((int) field);
                        }
                        else
                        {
                            retVal.Add((int) attrib.FieldValue);
                        }
                    }
                }
            }
            return retVal;
        }

        private static List<int> GetFieldIDsExcludingExtendedFields(bool useUnicodeFields = false)
        {
            List<int> retVal = new List<int>();
            foreach (PropertyInfo info in typeof(FullQuote).GetProperties())
            {
                CALFieldAttribute attrib =
                    Attribute.GetCustomAttribute(info, typeof(CALFieldAttribute)) as CALFieldAttribute;
                // Same as GetFieldIdList except that properties marked ExtendedField are skipped.
                if (attrib != null && !attrib.ExtendedField)
                {
                    if (!ExcludeJapaneseFields || !SometaroBlackListedFields.Contains(attrib.FieldValue))
                    {
                        if (useUnicodeFields)
                        {
                            var field = attrib.UnicodeField != 0 ? attrib.UnicodeField : attrib.FieldValue;
                            retVal.Add((int)field);
                        }
                        else
                        {
                            retVal.Add((int)attrib.FieldValue);
                        }
                    }
                }
            }
            return retVal;
        }
    }
}
