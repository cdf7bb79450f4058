/*
 * Tests CALMarketDataProvider and the entitlement filter that wraps it, covering one-off full
 * quotes, quotes of named fields, query text and the three streams: quotes, sampled quotes and
 * changes. Each test subscribes, takes items through StandIn.Next, and pushes feed changes with
 * Server.Change to drive updates. The nested using blocks dispose the provider before its StandIn.
 * Bad or unknown symbols are expected to show up as Error values on the item, not as exceptions;
 * bars are the exception, since they are refused by throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Linq;
using QuadaRo.MarketData.Common;
using QuadaRo.MarketData.Common.Exceptions;
using QuadaRo.MarketData.Interop;
using QuadaRo.MarketData.Interop.CAL;
using Xunit;

namespace QuadaRo.MarketData.Tests
{
    public class QuoteTests
    {
        [Fact]
        public void FullQuoteCarriesTheFieldsOfItsSymbol_BlankSkipped_UnknownGivesError()
        {
            using (var s = new StandIn())
            using (var provider = new CALMarketDataProvider(s.Connection))
            {
                // Three symbols go in but two quotes come out. The blank symbol is dropped, and
                // the unknown one comes back as a quote whose Error is set.
                var quotes = provider.GetFullQuote("MSFT", " ", "NOPE").ToDictionary(q => q.Symbol);

                Assert.Equal(2, quotes.Count);
                var q1 = quotes["MSFT"];
                Assert.Null(q1.Error);
                Assert.Equal("Microsoft Corp", q1.Description);
                Assert.Equal("NASDAQ", q1.Exchange);
                Assert.Equal(1u, q1.ExchangeID);
                Assert.Equal(423.55m, q1.Last);
                Assert.Equal(5.55m, q1.NetChange);
                Assert.Equal(423.50m, q1.Bid);
                Assert.Equal(200u, q1.AskSize);
                Assert.Equal(18250300u, q1.Volume);
                Assert.Equal(468.35m, q1.High52Week);
                // Fields beyond the prices have their own types: a month for the 52-week high, a
                // date for the expiry, a TimeSpan for the daily open, and a UTC DateTimeOffset for
                // the daily timestamp.
                Assert.Equal(7, q1.High52WeekMonth);
                Assert.Equal(0.01m, q1.MinMove);
                Assert.Equal(new DateTime(2026, 12, 18), q1.ContractExpireDate);
                Assert.Equal(new TimeSpan(14, 30, 0), q1.DailyOpenTime);
                Assert.Equal(new DateTimeOffset(2026, 3, 2, 20, 59, 59, TimeSpan.Zero), q1.DailyDateTime);
                Assert.Equal("USD", q1.Currency);
                Assert.Equal("STOCK", q1.AssetType);
                Assert.Equal("G", q1.BidTypeCode);
                Assert.Equal("K", q1.AskTypeCode);
                Assert.Equal("T", q1.TradeTypeCode);
                Assert.Equal(1, q1.ExRightsTSE);
                Assert.Equal(7730000L, q1.Turnover);
                Assert.Equal("Error, INVALID SYMBOL", quotes["NOPE"].Error);

                // This change gives IBM a field value that cannot be read. The next call shows the
                // failure stays on IBM's quote, while MSFT in the same call still gets its price.
                s.Server.Change("SYMBOL_DATA", 31, "IBM", "431=s:n/a");
                var withBadData = provider.GetFullQuote("MSFT", "IBM").ToDictionary(q => q.Symbol);
                Assert.Equal(423.55m, withBadData["MSFT"].Last);
                Assert.NotNull(withBadData["IBM"].Error);
            }
        }

        [Fact]
        public void CultureAsksTheUnicodeDescription_CustomerIdGoesIntoTheQuery()
        {
            using (var s = new StandIn())
            using (var provider = new CALMarketDataProvider(s.Connection))
            {
                var queries = new List<string>();
                // DebugMessages exposes each started query as text. Filtering on
                // "StartTransaction" captures the query this quote sends, so Single() below also
                // checks that only one transaction was started.
                using (s.Connection.DebugMessages.Where(m => m.StartsWith("StartTransaction")).Subscribe(queries.Add))
                {
                    var quote = provider.GetFullQuote(QuoteCriteria.Create(42, new CultureInfo("ja-JP")), "JP:7203").Single();

                    // The ja-JP culture makes the description come back in Japanese. It also adds
                    // a requested field and a culture condition to the query, which the two checks
                    // after the using block read.
                    Assert.Equal("トヨタ自動車", quote.Description);
                    Assert.Equal("JPY", quote.Currency);
                }
                // Customer id 42 lands as the 474 condition, the same form the bar query uses for
                // customer 77.
                Assert.Contains(" AND 13=\"1041\" AND 474=\"42\"", queries.Single());
                Assert.Contains(",617,", queries.Single());
            }
        }

        [Fact]
        public void QuoteHoldsTheFieldsItsCriteriaName()
        {
            using (var s = new StandIn())
            using (var provider = new CALMarketDataProvider(s.Connection))
            {
                // Only the named fields are requested. Each comes back in Fields under its
                // CALField key with its own type, such as a TimeSpan for DailyOpenTime.
                var criteria = new QuoteQueryCriteria(new[] { CALField.DailyLast, CALField.Beta, CALField.CUSIP, CALField.DailyOpenTime });

                var quote = provider.GetQuote(criteria, "MSFT").Single();

                Assert.Equal(423.55m, quote.Fields[CALField.DailyLast]);
                Assert.Equal(0.90m, quote.Fields[CALField.Beta]);
                Assert.Equal("594918104", quote.Fields[CALField.CUSIP]);
                Assert.Equal(new TimeSpan(14, 30, 0), quote.Fields[CALField.DailyOpenTime]);
            }

            // PutVolume is left out of the request text, so only Description follows REQUEST.
            Assert.Equal("REQUEST " + (int)CALField.Description + " FROM SYMBOL_DATA WHERE 31=\"MSFT\"",
                FullQuoteQuery.BuildRequestQuery("MSFT", new[] { CALField.Description, CALField.PutVolume }));
        }

        [Fact]
        public void QuoteStreamSendsTheFirstQuoteThenTheUpdates()
        {
            using (var s = new StandIn())
            using (var provider = new CALMarketDataProvider(s.Connection))
            {
                var lasts = new BlockingCollection<decimal>();
                using (provider.GetFullQuoteStream("MSFT").Subscribe(q => lasts.Add(q.Last)))
                {
                    // The first item is the full current quote, sent before any feed change.
                    Assert.Equal(423.55m, StandIn.Next(lasts));
                    s.Server.Change("SYMBOL_DATA", 31, "MSFT", "431=p:424.00|289=u:18250400");
                    Assert.Equal(424.00m, StandIn.Next(lasts));
                }
            }
        }

        [Fact]
        public void SampledQuoteStreamSendsTheLastUpdateOfEachPeriod()
        {
            using (var s = new StandIn())
            using (var provider = new CALMarketDataProvider(s.Connection) { RealTimeStreamSampleRate = 1000 })
            {
                var quotes = new BlockingCollection<FullQuote>();
                using (provider.GetFullQuoteStream("MSFT").Subscribe(quotes.Add))
                {
                    StandIn.Next(quotes);
                    // The first quote comes from a transaction of its own. Waiting until two have
                    // started and only one is still open ensures the five changes below reach the
                    // running stream.
                    Assert.True(System.Threading.SpinWait.SpinUntil(() => s.Connection.Metrics.CurrentTransactionCount == 1 && s.Connection.Metrics.TotalTransactionsStarted == 2, StandIn.Wait));
                    // The five changes set Last to 421.00 through 425.00. Only 425.00, the last
                    // one in the period, is expected.
                    for (int i = 1; i <= 5; i++)
                        s.Server.Change("SYMBOL_DATA", 31, "MSFT", "431=p:42" + i + ".00");
                    Assert.Equal(425.00m, StandIn.Next(quotes).Last);
                    // Sleeping past another period lets any extra sample arrive. At most one more
                    // item is allowed, which shows the five changes were not forwarded one by one.
                    System.Threading.Thread.Sleep(1200);
                    Assert.True(quotes.Count <= 1);
                }
            }
        }

        [Fact]
        public void ChangeStreamAddsTheCalculatedFields_UnknownSymbolGivesError()
        {
            using (var s = new StandIn())
            using (var provider = new CALMarketDataProvider(s.Connection))
            {
                var items = new BlockingCollection<Dictionary<string, object>>();
                using (provider.GetFullQuoteChangeStream("MSFT").Subscribe(items.Add))
                {
                    // The first item is a full snapshot, with its dates written as round-trip ISO
                    // 8601 strings with a zero offset.
                    var first = StandIn.Next(items);
                    Assert.Equal("MSFT", first["Symbol"]);
                    Assert.Equal(5.55m, first["NetChange"]);
                    Assert.Equal("USD", first["Currency"]);
                    Assert.Equal("STOCK", first["AssetType"]);
                    Assert.Equal(1, first["ExRightsTSE"]);
                    Assert.Equal("2026-03-02T20:59:59.0000000+00:00", first["DailyDateTime"]);
                    Assert.EndsWith("-07-05T00:00:00.0000000+00:00", (string)first["High52WeekTimeStamp"]);
                    Assert.EndsWith("-04-21T00:00:00.0000000+00:00", (string)first["Low52WeekTimeStamp"]);

                    // With Last at 423.55 and NetChange at 5.55, the reference price is 418.00. A
                    // Last of 420.09 therefore gives NetChange 2.09 and NetChangePct 2.09 / 418.00
                    // × 100 = 0.5.
                    s.Server.Change("SYMBOL_DATA", 31, "MSFT", "431=p:420.09");
                    var update = StandIn.Next(items);
                    // Later items hold only the changed field, the fields recalculated from it,
                    // and Symbol.
                    Assert.Equal(new[] { "Last", "NetChange", "NetChangePct", "Symbol" }, update.Keys.OrderBy(k => k));
                    Assert.Equal(2.09m, update["NetChange"]);
                    Assert.Equal(0.5m, decimal.Round((decimal)update["NetChangePct"], 1));
                }

                // The change stream reports an unknown symbol as a single item holding Symbol and
                // Error. Its text names the extended status EX_INVALID_SYMBOL, unlike the "INVALID
                // SYMBOL" wording of GetFullQuote.
                var error = provider.GetFullQuoteChangeStream("NOPE").Timeout(StandIn.Wait).Take(1).Wait();
                Assert.Equal("NOPE", error["Symbol"]);
                Assert.Equal("Error, EX_INVALID_SYMBOL", error["Error"]);
            }
        }

        [Fact]
        public void EntitlementFilterPassesEntitledExchangesAndErrors()
        {
            using (var s = new StandIn())
            using (var filter = new MarketDataEntitlementFilter(new CALMarketDataProvider(s.Connection), "1,1,0+2,0,0"))
            {
                // A denied symbol still gets a quote, with Error set to NOT ENTITLED and its
                // Exchange kept. An unknown symbol keeps the provider's own error.
                var quotes = filter.GetFullQuote("MSFT", "IBM", "NOPE").ToDictionary(q => q.Symbol);
                Assert.Equal(423.55m, quotes["MSFT"].Last);
                Assert.Equal("NOT ENTITLED", quotes["IBM"].Error);
                Assert.Equal("NYSE", quotes["IBM"].Exchange);
                Assert.Equal("Error, INVALID SYMBOL", quotes["NOPE"].Error);

                // The denied item arrives before the entitled quote, so Take(2) sees NOT ENTITLED
                // first even though IBM is listed second.
                var stream = filter.GetFullQuoteStream("MSFT", "IBM").Take(2).Timeout(StandIn.Wait).ToList().Wait();
                Assert.Equal("NOT ENTITLED", stream[0].Error);
                Assert.Equal(423.55m, stream[1].Last);

                var changes = filter.GetFullQuoteChangeStream("IBM", "MSFT").Take(2).Timeout(StandIn.Wait).ToList().Wait();
                Assert.Equal("NOT ENTITLED", changes[0]["Error"]);
                Assert.Equal(423.55m, changes[1]["Last"]);

                var criteria = new BarQueryCriteria(1, ChartResolutionUnit.Daily, barsBack: 5);
                // Bars are refused by exception rather than by error values:
                // ExchangeEntitlementException for a denied exchange and
                // InvalidInstrumentException for an unknown symbol.
                var denied = Assert.Throws<ExchangeEntitlementException>(() => filter.GetBars<PriceBar>("IBM", criteria));
                Assert.Equal(2u, denied.ExchangeId);
                Assert.Throws<InvalidInstrumentException>(() => filter.GetBars<PriceBar>("NOPE", criteria));
            }
        }

        [Fact]
        public void BlockToTextShowsTheBlockContents()
        {
            using (var s = new StandIn())
            {
                var block = s.Connection.StartTransaction("REQUEST 31,62 FROM SYMBOL_DATA WHERE 31=\"IBM\"").Timeout(StandIn.Wait).Take(1).Wait();

                // The text shows the block's cells as JSON-like name and value pairs, such as
                // "stringValue".
                var text = Diagnostics.BlockToText(block);

                Assert.Contains("\"stringValue\": \"IBM\"", text);
                Assert.Contains("Intl Business Machines", text);
            }
        }
    }
}
