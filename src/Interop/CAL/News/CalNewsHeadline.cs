/*
 * Represents a CAL news headline block. Its properties are mapped from block fields through
 * CALField attributes, and ToNewsHeadline turns them into the common NewsHeadline model. CQLQuery
 * builds the ADVISE query text from NewsQueryCriteria, filtering by symbols when any are given and
 * by keywords otherwise.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using QuadaRo.MarketData.Common;
using System.Linq;
using System;

namespace QuadaRo.MarketData.Interop.CAL.News
{
    class CalNewsHeadline
    {
        [CALField(CALField.StoryId)]
        public ulong    StoryId     { get; set; }

        [CALField(CALField.Headline)]
        public string   Headline    { get; set; }

        [CALField(CALField.NewsStorySymbol)]
        public string   Symbols     { get; set; }

        [CALField(CALField.NewsProviderId)]
        public uint     ProviderId  { get; set; }

        [CALField(CALField.NewsProviderName)]
        public string   Provider    { get; set; }

        [CALField(CALField.DailyDate)]
        public uint     DateDays    { get; set; }

        [CALField(CALField.DailyTime)]
        public uint     DateSeconds { get; set; }

        /// <summary>
        /// The date is built from the day count and seconds fields with a zero offset, so it is
        /// treated as UTC, and the provider id is formatted in invariant culture.
        /// </summary>
        public NewsHeadline ToNewsHeadline()
        {
            return new NewsHeadline()
            {
                Id = NewsStoryQueryCriteria.FormatStoryId(this),
                Headline = Headline,
                DateTime = new DateTimeOffset(
                    QuadaRo.MarketData.Common.CalDateTimeExtensions.AsCALDateTimeOrMinValue(DateDays,DateSeconds,CALDateTimeFormat.OmegaDateTime),
                                              TimeSpan.Zero),
                Provider = Provider,
                ProviderId = ProviderId.ToString(CultureInfo.InvariantCulture),
                Symbols = NewsExtensions.ParseSymbols(Symbols)
            };
        }

        /// <summary>
        /// Because of performance, each time the query is executed, the Fields are generated only once,
        /// and kept in memory as static readonly string for later use.
        /// </summary>
        static Lazy<string> Fields = new Lazy<string>(CALFieldBuilder.GetCalFieldsAsCommaDelimitedString<CalNewsHeadline>);
        /// <summary>
        /// Matches a two-letter prefix and colon, the symbol body, and an optional dash plus
        /// two-letter suffix.
        /// </summary>
        static Regex internationalSymbolPattern = new Regex("^([A-Z]{2}:)([^-]+)(-[A-Z]{2})?$");

        public static string CQLQuery(NewsQueryCriteria criteria)
        {

            var providers = String.Empty;

            // Provider filters are joined without a separator, so providers A and B produce
            // "[@Provider=A@Provider=B]".
            if (criteria.Providers.Any())
            {
                providers = "["
                    + String.Join(
                        ""
                        , criteria.Providers.Select(provider => "@Provider=" + provider).ToArray())
                    + "]";
            }

            // The placeholders {0}, {1} and {2} are filled later with the WHERE clause,
            // criteria.Max and criteria.Days.
            var sqlQuery = "ADVISE " + Fields.Value
                                  + " FROM GLOBALNEWS {0} AND "
                                  + (int)CALField.HeadlineCount + "=\"{1}\" AND "
                                  + (int)CALField.HeadlineDays + "=\"{2}\" AND "
                                  + (int)CALField.NewsFlags + "=\"64\"";

            string newsStoryQualifier; 
            // When symbol filters exist, they take precedence and Keywords is ignored.
            if (criteria.SymbolFilters.Any())
            {
                var symbols = criteria.SymbolFilters.Select(RemoveSymbolSuffix).ToArray();
                var symbolsString = string.Join(",", symbols);

                // The provider block is placed inside the quotes after the comma-separated
                // symbols.
                newsStoryQualifier = string.Format("" + (int)CALField.Symbol + "=\"{0}{1}\"", symbolsString, providers);
            }
            else
            {
                // A null or empty keyword string becomes the "*" wildcard.
                var keywords = !string.IsNullOrEmpty(criteria.Keywords) ? criteria.Keywords : "*";

                newsStoryQualifier = string.Format("" + (int)CALField.Keyword + "=\"{0}{1}\"", keywords, providers);
            }

            // Example: keywords "oil" with no providers, Max 20 and Days 3 ends with a Keyword
            // clause of "oil", a HeadlineCount of "20" and a HeadlineDays of "3".
            string finalQuery = string.Format(sqlQuery, "WHERE " + newsStoryQualifier, criteria.Max, criteria.Days);
            return finalQuery;
        }

        private static string RemoveSymbolSuffix(string symbol)
        {
            var match = internationalSymbolPattern.Match(symbol);
            // "AB:XYZ-CD" becomes "AB:XYZ", and symbols that do not match the pattern are returned
            // unchanged.
            return match.Success ? match.Groups[1].Value + match.Groups[2].Value : symbol;
        }


    }
}
