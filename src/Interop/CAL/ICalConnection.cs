using System;

namespace QuadaRo.MarketData.Interop.CAL
{
    /// <summary>
    /// What the providers call on a CAL connection.
    /// </summary>
    public interface ICalConnection : IDisposable
    {
        /// <summary>
        /// Starts a transaction for the query text and returns its result blocks as an observable.
        /// </summary>
        IObservable<DataGroup.Types.Block> StartTransaction(string query);
        void DebugFormat(string s, params object[] o);
        void WarnFormat(string s, params object[] o);
        bool EnablePerformanceCounters { get; set; }
    }
}
