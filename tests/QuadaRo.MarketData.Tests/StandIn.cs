using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using QuadaRo.MarketData.Interop.CAL;
using QuadaRo.MarketData.Stubs;
using Xunit;

namespace QuadaRo.MarketData.Tests
{
    /// <summary>A CAL server stand-in over the shipped data file and a CALConnection over it, as a caller joins them.</summary>
    public sealed class StandIn : IDisposable
    {
        /// <summary>
        /// Upper bound for every wait on asynchronous results in the tests, used by Next and by the
        /// tests' Timeout calls.
        /// </summary>
        public static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        /// <param name="refused">A text: the queries that hold it throw, or when unanswered is set, get no answer.</param>
        public StandIn(string refused = null, bool unanswered = false)
        {
            Server = new CalServerStandIn(Path.Combine(AppContext.BaseDirectory, "CalServer.data"));
            Connection = new CALConnection(refused == null ? (ICALConnectionInterop)Server : new Refusing(Server, refused, unanswered));
        }

        public CalServerStandIn Server { get; private set; }
        public CALConnection Connection { get; private set; }

        public static T Next<T>(BlockingCollection<T> items)
        {
            T item;
            // TryTake blocks for at most Wait. On a timeout the assertion fails the test instead
            // of returning default(T).
            Assert.True(items.TryTake(out item, Wait), "nothing arrived in time");
            return item;
        }

        /// <summary>Runs the action with the thread's culture set to the named one.</summary>
        public static void InCulture(string name, Action action)
        {
            // The saved culture is restored in finally, even when the action throws, so one test's
            // culture can't leak into later code on the same thread.
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo(name);
            try
            {
                action();
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        public void Dispose()
        {
            Connection.Dispose();
        }

        /// <summary>The stand-in, but for the queries that hold a text.</summary>
        private sealed class Refusing : ICALConnectionInterop
        {
            private readonly CalServerStandIn _server;
            private readonly string _refused;
            private readonly bool _unanswered;

            public Refusing(CalServerStandIn server, string refused, bool unanswered)
            {
                _server = server;
                _refused = refused;
                _unanswered = unanswered;
            }

            public IObservable<byte[]> ByteStream { get { return _server.ByteStream; } }
            public uint GetNextTransactionIdentifier() { return _server.GetNextTransactionIdentifier(); }
            public uint GetVersion() { return _server.GetVersion(); }
            public void StopTransaction(uint transactionId) { _server.StopTransaction(transactionId); }
            public void SilentConnect() { _server.SilentConnect(); }
            public void Disconnect() { _server.Disconnect(); }
            public void Connect() { _server.Connect(); }
            public void Dispose() { _server.Dispose(); }

            public void StartTransaction(uint id, string query)
            {
                // This is an ordinal substring test. A query holding the refused text throws
                // CALInteropException, or, when unanswered is set, is dropped without error so
                // that no reply ever comes. Any other query reaches the server unchanged.
                if (!query.Contains(_refused))
                    _server.StartTransaction(id, query);
                else if (!_unanswered)
                    throw new CALInteropException("Refused: " + query);
            }
        }
    }
}
