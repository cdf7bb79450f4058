using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace QuadaRo.MarketData.Common
{
    /// <summary>
    /// Nothing here sets defaults, so a new instance has Take 0 and a null Culture and Filter until
    /// the caller fills them in.
    /// </summary>
    public class HotlistFilterDefinition
    {
        /// <summary>
        /// The number of results to return from the matching results
        /// </summary>
        public int Take { get; set; }

        /// <summary>
        /// The Culture to use while performing culture-dependent comparisons
        /// (default system ('en-US' if culturly unaware) neutral)
        /// </summary>
        public CultureInfo Culture { get; set;  }

        /// <summary>
        /// The list of filter criteria for additional field-specific criteria
        /// </summary>
        public List<ScanCriteria> Filter { get; set; } 
    }
}
