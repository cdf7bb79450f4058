/*
 * Supplies names for CAL connection metrics, read from MetricStrings: first-block and first-byte
 * timings, transaction starts, errors and completions, and counts of bytes, blocks and messages
 * received.
 */
namespace QuadaRo.MarketData.Common.Metrics
{
    public class CalConnectionMetrics : IMetric
    {
        public string TimeToFirstBlock { get { return MetricStrings.TimeToFirstBlock; } }
        public string TimeToFirstByte { get { return MetricStrings.TimeToFirstByte; } }
        public string StartTransction { get { return MetricStrings.TransactionsStarted; } }
        public string StartTransctionError { get { return MetricStrings.TransactionErrors; } }
        /// <summary>
        /// Unlike the other members, this is a settable auto-property with no MetricStrings value,
        /// so it is null on a new instance.
        /// </summary>
        public string TransactionTableAddError { get; set; }
        public string StopTransaction { get { return MetricStrings.TrnasactionsCompleted; } }
        public string BytesReceived { get { return MetricStrings.BytesReceived; } }
        public string BlocksReceived { get { return MetricStrings.BlocksReceived; } }
        public string MessagesReceived { get { return MetricStrings.MessagesReceived; } }

    }


}
