/*
 * Supplies metric names for the time taken by news story and headline requests, read from
 * MetricStrings.
 */
namespace QuadaRo.MarketData.Common.Metrics
{
    public class CalNewsProviderMetrics : IMetric
    {
        public string NewsStoryTimeTaken { get { return MetricStrings.NewsStoryTimeTaken; } }
        public string NewsHeadlinesTimeTaken { get { return MetricStrings.NewsHeadlinesTimeTaken; } }
    }
}
