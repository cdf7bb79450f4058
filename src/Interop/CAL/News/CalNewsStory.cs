/*
 * Moves global news stories between request text, server data blocks and the NewsStory model.
 * CQLQuery asks GLOBALNEWS for every field tagged on CalNewsStory's properties, filtered by story
 * and provider id. ApplyBlock copies a returned block into a CalNewsStory or CalNewsHeadline,
 * finding each cell's property through a field-id lookup that the NewsExtensions static
 * constructor builds once by reflection. ToNewsStory then converts the filled story, building the
 * compound id, the UTC time and the symbol list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

using QuadaRo.MarketData.Common;
using QuadaRo.MarketData.Interop.CAL.Extensions;

namespace QuadaRo.MarketData.Interop.CAL.News
{
    internal class CalNewsStory
    {
        public static string CQLQuery(NewsStoryQueryCriteria criteria)
        {
            // The field list is joined into the text before string.Format runs, and {0} and {1}
            // are filled with the criteria's story and provider ids at the return. The NewsFlags
            // value is fixed.
            var cql = "REQUEST "
                + Fields.Value
                + " FROM GLOBALNEWS WHERE "
                + (int)CALField.StoryId + "=\"{0}\" AND "
                + (int)CALField.NewsProviderId + "=\"{1}\" AND "
                + (int)CALField.NewsFlags + "=\"5\"";

            return string.Format(cql, criteria.StoryId, criteria.ProviderId);
        }

        /// <summary>
        /// Lazy computes the comma-separated field list once, on the first CQLQuery call, and
        /// shares it across threads.
        /// </summary>
        static Lazy<string> Fields = new Lazy<string>(CALFieldBuilder.GetCalFieldsAsCommaDelimitedString<CalNewsStory>);

        [CALField(CALField.Headline)]
        public string Headline { get; set; }

        [CALField(CALField.Story)]
        public string Body { get; set; }

        [CALField(CALField.StoryId)]
        public ulong StoryId { get; set; }

        [CALField(CALField.NewsProviderId)]
        public uint ProviderId { get; set; }

        [CALField(CALField.NewsStorySymbol)]
        public string Symbols { get; set; }

        /// <summary>
        /// DateDays and DateSeconds together hold the story time. ToNewsStory combines them with
        /// the OmegaDateTime format and treats the result as UTC.
        /// </summary>
        [CALField(CALField.DailyDate)]
        public uint DateDays { get; set; }

        [CALField(CALField.DailyTime)]
        public uint DateSeconds { get; set; }

        /// <summary>
        /// Convert to DD News Story
        /// </summary>
        /// <returns></returns>
        public NewsStory ToNewsStory()
        {
            return new NewsStory()
            {
                Id            = NewsStoryQueryCriteria.FormatStoryId(this),
                Headline      = Headline,
                Body          = Body,
                DateTime      = new DateTimeOffset(DateDays.AsCALDateTimeOrMinValue(DateSeconds, CALDateTimeFormat.OmegaDateTime), TimeSpan.Zero),
                ProviderId    = ProviderId.ToString(CultureInfo.InvariantCulture),
                Symbols       = NewsExtensions.ParseSymbols(this.Symbols),
            };            
        }
    }

    static class NewsExtensions
    {
        static NewsExtensions()
        {
            // If two properties of either type carry the same field id, Dictionary.Add throws here
            // and the failure surfaces as a TypeInitializationException on first use of
            // NewsExtensions.
            headlineFieldLookup = BuildFieldLookupDictionary(typeof(CalNewsHeadline));
            storyFieldLookup    = BuildFieldLookupDictionary(typeof(CalNewsStory));
        }

        static Dictionary<uint, System.Reflection.PropertyInfo> headlineFieldLookup;
        static Dictionary<uint, System.Reflection.PropertyInfo> storyFieldLookup;

        internal static CalNewsHeadline ApplyBlock(this CalNewsHeadline headline, DataGroup.Types.Block block)
        {
            if (!block.IsEmpty())
            {
                // Only the first row of the first table is read. Every cell's FieldId must have a
                // tagged property, because the dictionary indexer throws KeyNotFoundException for
                // an unknown id. The cell value must also be assignable to the property's type, or
                // SetValue throws.
                foreach (var cell in block.TableList[0].RowList[0].CellList)
                {
                    var info = (headlineFieldLookup[cell.FieldId]);
                    if (info != null)
                        info.SetValue(headline, cell.Value(), null);
                }
            }
            return headline;
        }

        internal static CalNewsStory ApplyBlock(this CalNewsStory story, DataGroup.Types.Block block)
        {
            if (!block.IsEmpty())
            {
                foreach (var cell in block.TableList[0].RowList[0].CellList)
                {
                    var info = (storyFieldLookup[cell.FieldId]);
                    if (info != null)
                        info.SetValue(story, cell.Value(), null);
                }
            }
            return story;
        }

        public static Dictionary<uint, System.Reflection.PropertyInfo> BuildFieldLookupDictionary(Type T)
        {
            var dict = new Dictionary<uint, System.Reflection.PropertyInfo>();
            // Non-public instance properties are included, so a private property tagged with
            // CALField is filled too.
            var props = T.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);

            foreach (var p in props)
            {
                var attr = Attribute.GetCustomAttribute(p, typeof(CALFieldAttribute)) as CALFieldAttribute;
                if (attr != null)
                {
                    dict.Add((uint)attr.FieldValue, p);
                }
            }

            return dict;
        }

        /// <summary>
        /// Parses the symbols string and return the symbols received in the format (SYMBOL,SYMBOL DESCRIPTION)  per EDD
        /// </summary>
        /// <returns>string array of symbols</returns>
        public static IEnumerable<string> ParseSymbols(this string symbols)
        {
            // A null or empty input returns null rather than an empty sequence, so callers must
            // check before enumerating.
            if (string.IsNullOrEmpty(symbols))
                return null;

            // Entries are separated by '+', and each entry keeps only the text before its first
            // comma. For example, "AAA,Alpha Corp+BBB,Beta Inc" gives ["AAA", "BBB"].
            return symbols
                .Split(new[] { '+' })
                .Select(x => x.Split(new[] { ',' }).First())
                .ToArray();
        }

        /// <summary>
        /// Parses the categories string and returns the categories
        /// </summary>
        /// <returns>string array of categories</returns>
        public static IEnumerable<string> ParseCategories(this string categories)
        {
            if (string.IsNullOrEmpty(categories))
                return null;

            // Entries are not trimmed, so "a, b" gives "a" and " b".
            return categories.Split(new[] { ',' }).ToArray();                
        }
    }
}
