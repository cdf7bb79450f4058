using System.Collections.Generic;
using QuadaRo.MarketData.Interop.CAL;

namespace QuadaRo.MarketData.Common
{
    /// <summary>
    /// Keeps every CAL field it receives instead of mapping them to typed properties.
    /// </summary>
    public  class Quote : BaseQuote
    {
        public override void SetValue(CALField id, object value)
        {
                // The indexer replaces an earlier value for the same field instead of throwing as
                // Add would, so the last value received wins.
                Fields[id] = value;
        }
        // We use Dictionary here to hold all CAL fields returned from CAL.
        public Dictionary<CALField, object> Fields = new Dictionary<CALField, object>();

    }
}
