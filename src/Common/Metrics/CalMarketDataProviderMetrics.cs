/*
 * Supplies the metric name for time to first quote block.
 */
namespace QuadaRo.MarketData.Common.Metrics
{
    public class CalMarketDataProviderMetrics : IMetric
    {
        public string QuoteTimeToFirstBlock { get { return MetricStrings.QuoteTimeToFirstBlock; } }
    }
}
