/*
 * Plain data record for one full news story: id, headline, body, related symbols, provider id and
 * timestamp.
 */
using System;
using System.Collections.Generic;

namespace QuadaRo.MarketData.Common
{
    public class NewsStory
    {

        public String Id { get; set; }
        public String Headline { get; set; }
        public String Body { get; set; }
        public IEnumerable<String> Symbols { get; set; }
        public String ProviderId { get; set; }
        public DateTimeOffset DateTime { get; set; }
    }
}
