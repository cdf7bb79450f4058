/*
 * Holds immutable criteria for a news query. The three shorter constructors pass null for whatever
 * they omit into the five-argument one. That constructor replaces null providers and symbols with
 * empty arrays and null keywords with an empty string, and clamps counts into fixed ranges.
 */
using System;
using System.Collections.Generic;


namespace QuadaRo.MarketData.Common
{
    public class NewsQueryCriteria
    {

        public NewsQueryCriteria(   IEnumerable<String> providers,
                                    Int32 max,
                                    Int32 days)
            : this(providers, max,days, null,null)
        {
        }

        public NewsQueryCriteria(   IEnumerable<String> providers,
                                    Int32 max,
                                    Int32 days,
                                    IEnumerable<String> symbols)
            : this(providers, max, days, symbols, null)
        {
        }


        public NewsQueryCriteria(   IEnumerable<String> providers,
                                    Int32 max,
                                    Int32 days,
                                    string keywords)
            : this(providers, max, days, null, keywords)
        {
        }

        /// <summary>
        /// All properties have private setters, so the values set here cannot change after
        /// construction.
        /// </summary>
        public NewsQueryCriteria(   IEnumerable<String> providers,
                                    Int32 max,
                                    Int32 days,
                                    IEnumerable<String> symbols,
                                    string keywords)
        {
            this.Providers = providers ?? new string[0];
            this.SymbolFilters = symbols ?? new string[0];
            this.Keywords = keywords ?? string.Empty;
            // Max is clamped to the range 1 to 500: 0 or -5 become 1, 750 becomes 500, and 20
            // stays 20.
            this.Max = (max <= 0) ? 1 : ((max > 500) ? 500 : max);
            // Days is clamped the same way to the range 1 to 180, so 0 becomes 1 and 365 becomes
            // 180.
            this.Days = (days <= 0) ? 1 : ((days > 180) ? 180 : days);
        }

        public IEnumerable<String> SymbolFilters { get; private set; }
        public IEnumerable<String> Providers { get; private set; }
        public Int32 Max { get; private set; }
        public Int32 Days { get; private set; }
        public string Keywords { get; private set; }
    }
}
