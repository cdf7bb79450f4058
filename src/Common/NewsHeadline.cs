/*
 * Plain data record for one news headline: id, text, related symbols, provider id and name, and a
 * timestamp with offset.
 */
using System;
using System.Collections.Generic;   


namespace QuadaRo.MarketData.Common
{
    public class NewsHeadline          
    {
        public String Id { get; set; }
        public String Headline { get; set; }
        public IEnumerable<string> Symbols { get; set; }
        public String ProviderId { get; set; }
        public String Provider { get; set; }
        public DateTimeOffset DateTime { get; set; }
    }
}
