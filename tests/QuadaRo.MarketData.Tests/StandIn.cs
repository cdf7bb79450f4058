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
        public static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        public StandIn()
        {
            Server = new CalServerStandIn(Path.Combine(AppContext.BaseDirectory, "CalServer.data"));
            Connection = new CALConnection(Server);
        }

        public CalServerStandIn Server { get; private set; }
        public CALConnection Connection { get; private set; }

        public static T Next<T>(BlockingCollection<T> items)
        {
            T item;
            Assert.True(items.TryTake(out item, Wait), "nothing arrived in time");
            return item;
        }

        /// <summary>Runs the action with the thread's culture set to the named one.</summary>
        public static void InCulture(string name, Action action)
        {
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
    }
}
