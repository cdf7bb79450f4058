/*
 * Builds the ADVISE query that subscribes to the data feed connection status field in FEED_STATUS,
 * filtered to the single feed id in DataFeedIds. Enum values are written as decimal integers, and
 * the feed id is quoted.
 */
using System.Reactive;
using QuadaRo.MarketData.Interop.CAL;

namespace QuadaRo.MarketData.Interop.CAL
{
    internal static class ConnectionStatusQuery
    {
        public static string BuildAdviseQuery()
        {
            unchecked
            {
                return
                    string.Format(
                        "ADVISE {0} FROM FEED_STATUS WHERE {1}=\"{2}\"",
                        (int)CALField.DataFeedConnectionStatus,
                        (int) CALField.DataFeedID,
                        (int)DataFeedIds.FDCN_DATA_FEED_ID);
            }
        }

        public enum DataFeedIds : int
        {
            FDCN_DATA_FEED_ID = 57
        }
    }
}
