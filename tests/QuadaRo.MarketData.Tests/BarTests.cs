using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using QuadaRo.MarketData.Common;
using QuadaRo.MarketData.Common.Exceptions;
using QuadaRo.MarketData.Interop;
using QuadaRo.MarketData.Interop.CAL;
using Xunit;

namespace QuadaRo.MarketData.Tests
{
    public class BarTests
    {
        /// <summary>
        /// Builds an instant in a fixed year with DateTimeKind.Utc, at the given hour or at
        /// midnight.
        /// </summary>
        static DateTime Utc(int month, int day, int hour = 0)
        {
            return new DateTime(2026, month, day, hour, 0, 0, DateTimeKind.Utc);
        }

        /// <summary>
        /// Blocks until the sequence completes and returns every element, so use it only for
        /// queries that complete, such as those with an end date or a Take. The Timeout makes a
        /// stalled query fail with a TimeoutException instead of hanging the test. Wait rethrows an
        /// OnError exception, which is what the Assert.Throws checks below rely on.
        /// </summary>
        static List<T> Bars<T>(IObservable<T> bars)
        {
            return bars.Timeout(StandIn.Wait).ToList().Wait().ToList();
        }

        /// <summary>
        /// The subscription stays open while the test pushes a real-time row, so the bars cannot be
        /// collected with Bars and are taken one at a time instead.
        /// </summary>
        [Fact]
        public void PriceBarsGiveTheHistoryWithSessions_ThenTheRealTimeBars()
        {
            using (var s = new StandIn())
            using (var provider = new CALMarketDataProvider(s.Connection))
            {
                var queries = new List<string>();
                // Subscribed before GetBars so the chart query is recorded when it is sent.
                s.Connection.DebugMessages.Where(m => m.Contains("CHART(")).Subscribe(queries.Add);
                var criteria = new BarQueryCriteria(1, ChartResolutionUnit.Daily, startDate: Utc(2, 26, 5), sessions: new Sessions(SessionType.USEQPre));
                var bars = new BlockingCollection<PriceBar>();
                // The using keeps the ADVISE alive until the real-time bar has arrived.
                using (provider.GetBars<PriceBar>("MSFT", criteria).Subscribe(bars.Add))
                {
                    var history = Enumerable.Range(0, 3).Select(i => StandIn.Next(bars)).ToList();
                    Assert.Equal(new[] { Utc(2, 26, 21), Utc(2, 27, 21), Utc(3, 2, 21) }, history.Select(b => b.TimeStamp));
                    Assert.Equal(417.20m, history[0].Close);
                    Assert.Equal(16990000ul, history[0].TotalVolume);
                    Assert.Equal(102000u, history[0].TotalTicks);
                    // EndOfHistory is masked out of Status, so only the last history bar must
                    // carry it and other status bits do not affect the check.
                    Assert.Equal(BarStatus.EndOfHistory, history[2].Status & BarStatus.EndOfHistory);
                    Assert.Equal((BarStatus)0, history[1].Status & BarStatus.EndOfHistory);

                    s.Server.AddRow("BARCHART", "31=s:MSFT|421=D:2026-03-03|422=T:14:31:00|256=u:1|232=p:424.00|233=p:424.50|234=p:423.90|235=p:424.10|249=u:5000");
                    var realTime = StandIn.Next(bars);
                    Assert.Equal(BarStatus.RealTime, realTime.Status);
                    Assert.Equal(424.10m, realTime.Close);
                    // The bar's timestamp equals the row's 421 date and 422 time read as UTC.
                    Assert.Equal(Utc(3, 3, 14).AddMinutes(31), realTime.TimeStamp);
                }
                // Single() also shows that exactly one chart query was sent, so the real-time bar
                // came over the same ADVISE and not over a second query.
                Assert.Contains("ADVISE CHART(BARCHART,1,Daily,201) FROM SYMBOL_DATA WHERE 31=\"MSFT\" AND 276=\"02/26/2026\"", queries.Single());
                // Only the start of the 219 condition is checked.
                Assert.Contains(" AND 219=\"10:", queries.Single());
            }
        }

        [Fact]
        public void EndDateCompletesTheQuery_NoHistoryGivesOneMarker()
        {
            using (var s = new StandIn())
            using (var provider = new CALMarketDataProvider(s.Connection))
            {
                // This call returns at all only because the end date lets the bar sequence
                // complete.
                var conversion = Bars(provider.GetBars<ConversionBar>("JP:7203", new BarQueryCriteria(1, ChartResolutionUnit.Daily, startDate: Utc(2, 1), endDate: Utc(3, 10))));
                Assert.Equal(new[] { 0.006650m, 0.006700m }, conversion.Select(b => b.ForexWinFactor));

                var underlying = Bars(provider.GetBars<UnderlyingBar>("MSFT", new BarQueryCriteria(1, ChartResolutionUnit.Daily, startDate: Utc(2, 28, 5), endDate: Utc(3, 10))));
                Assert.Equal(160000u, underlying.Single().CallVolume);
                Assert.Equal(910000, underlying.Single().PutOpenInterest);
                Assert.Equal(0.2710m, underlying.Single().ImpliedVolatility);

                var none = Bars(provider.GetBars<PriceBar>("IBM", new BarQueryCriteria(1, ChartResolutionUnit.Daily, startDate: Utc(1, 5), endDate: Utc(1, 9))));
                // Exact equality, so an empty range gives one bar that carries only these two
                // flags.
                Assert.Equal(BarStatus.Ghost | BarStatus.EndOfHistory, none.Single().Status);
            }
        }

        [Fact]
        public void ObsoleteBarAndTickQueries()
        {
            using (var s = new StandIn())
            using (var provider = new CALMarketDataProvider(s.Connection))
            {
                // The lowercase "daily" here and "Daily" below are both accepted.
                var intraday = Bars(provider.GetBars("MSFT", 1, "daily", Utc(2, 25, 5), Utc(2, 27, 5)));
                Assert.Equal(new[] { 415.50m, 417.20m, 418.00m }, intraday.Select(b => b.Close));
                Assert.Equal(50500u, intraday[1].UpTicks);

                // Take(2) ends the sequence after two bars, so Bars can return.
                var barsBack = Bars(provider.GetBars("MSFT", 1, "Daily", 2).Take(2));
                Assert.Equal(new[] { 418.00m, 423.55m }, barsBack.Select(b => b.Close));

                var ticks = Bars(provider.GetTickBars("MSFT", 1, Utc(3, 2, 5), Utc(3, 2, 5)));
                Assert.Equal(new uint[] { 100, 300, 200 }, ticks.Select(t => t.TotalVolume));
                // DateTime equality ignores Kind, so this unspecified-kind value compares equal to
                // a UTC timestamp with the same ticks.
                Assert.Equal(new DateTime(2026, 3, 2, 20, 59, 58), ticks[1].TimeStamp);

                var ticksBack = Bars(provider.GetTickBars("MSFT", 1, 1, Utc(3, 2, 5)));
                Assert.Equal(423.55m, ticksBack.Single().Close);
            }
        }

        [Fact]
        public void ExchangeOffsetIsAskedOncePerSymbol_UnknownSymbolFails()
        {
            using (var s = new StandIn())
            using (var provider = new CALMarketDataProvider(s.Connection))
            {
                var offsetQueries = 0;
                // Counts only the exchange-offset requests for MSFTX.
                s.Connection.DebugMessages.Where(m => m.Contains("REQUEST 31,440 ") && m.Contains("\"MSFTX\"")).Subscribe(m => offsetQueries++);
                var criteria = new BarQueryCriteria(1, ChartResolutionUnit.Daily, startDate: Utc(2, 1), endDate: Utc(3, 10));

                Assert.Single(Bars(provider.GetBars<PriceBar>("MSFTX", criteria)));
                // A fresh criteria object shows that the offset is reused per symbol and not per
                // criteria instance.
                Assert.Single(Bars(provider.GetBars<PriceBar>("MSFTX", new BarQueryCriteria(1, ChartResolutionUnit.Daily, startDate: Utc(2, 1), endDate: Utc(3, 10)))));
                Assert.Equal(1, offsetQueries);

                // The invalid-instrument error reaches the test through the sequence's OnError,
                // which Wait inside Bars rethrows.
                Assert.Throws<InvalidInstrumentException>(() => Bars(provider.GetBars<PriceBar>("NOPE", criteria)));
            }
        }

        [Fact]
        public void TradingSessionsAreParsedWithTheExchangeOffset()
        {
            using (var s = new StandIn())
            using (var provider = new CALMarketDataProvider(s.Connection))
            {
                var sessions = provider.GetTradingSessions("MSFT");

                // Five sessions, running from Monday to Friday.
                Assert.Equal(5, sessions.Count);
                Assert.Equal(DayOfWeek.Monday, sessions[0].Day);
                // The start time is given in UTC, after the exchange offset has been applied.
                Assert.Equal("14:30Z", sessions[0].StartTime);
                Assert.Equal(DayOfWeek.Friday, sessions[4].Day);
                Assert.Equal(390, sessions[4].Duration);
                // This unknown symbol fails with a CALBlockException carrying the extended status,
                // unlike the bar query above, which fails with InvalidInstrumentException.
                var error = Assert.Throws<CALBlockException>(() => provider.GetTradingSessions("NOPE"));
                Assert.Equal(ExtendedTransactionStatus.EX_INVALID_SYMBOL, error.ExtendedStatus);
            }
        }
    }
}
