/*
 * Supplies metric names for datafeed-not-connected, non-fatal and fatal block errors, each read
 * from MetricStrings.
 */
namespace QuadaRo.MarketData.Common.Metrics
{
    public class BlockErrorMetrics : IMetric
    {
        public string DatafeedNotConnected { get { return MetricStrings.DatafeedNotConnected; } }

        public string NonFatalError { get { return MetricStrings.NonFatalError; } }
        public string FatalError { get { return MetricStrings.FatalError; }}
    }
}
