/*
 * Exercises the CAL market data, symbol data and symbol list providers over a fresh StandIn per
 * test, checking the values that come back from the shipped data file. Synchronous lookups are
 * asserted directly. Streamed results are gathered through Subscribe into a BlockingCollection and
 * pulled with StandIn.Next, or taken with Timeout, Take(1) and Wait. Some tests change or add
 * server rows while a subscription is open, to check that an update is pushed. One test captures
 * the connection's debug messages to check the text of a query built under a German culture.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Linq;
using QuadaRo.MarketData.Common;
using QuadaRo.MarketData.Common.Interfaces;
using QuadaRo.MarketData.Interop;
using QuadaRo.MarketData.Interop.CAL;
using Xunit;

namespace QuadaRo.MarketData.Tests
{
    public class SymbolTests
    {
        /// <summary>
        /// Culture passed as the lookup culture in the first lookup call.
        /// </summary>
        static readonly CultureInfo English = new CultureInfo("en-US");

        [Fact]
        public void SearchSymbolsAnswersTheRawClause()
        {
            using (var s = new StandIn())
            using (var provider = new CALMarketDataProvider(s.Connection))
            {
                // The clause goes to the server as given, and both of its conditions must match
                // for the single result.
                var symbols = provider.SearchSymbols("31=\"MSFT\" AND 190=\"2\"").ToList();

                var msft = symbols.Single();
                Assert.Equal("MSFT", msft.Name);
                Assert.Equal("Microsoft Corp", msft.Description);
                Assert.Equal((ushort)1, msft.ExchangeID);
                Assert.Equal(-300, msft.ExchangeTimeZoneMinutesFromGMT);
                Assert.Equal(new DateTime(2026, 12, 18), msft.ExpirationDate);
                Assert.Equal((char)1, msft.ExRight);
                Assert.True(msft.IsPreferredExchange);
            }
        }

        [Fact]
        public void SymbolLookupBySymbolOrDescription_ExactOrNot()
        {
            using (var s = new StandIn())
            {
                var provider = new CALSymbolDataProvider(s.Connection);

                var prefix = provider.SymbolLookup("MSFT", new SymbolLookupCriteria(category: SymbolCategory.STOCK), English, null);
                Assert.Equal(new[] { "MSFT" }, prefix.Select(x => x.Name));

                var anyCategory = provider.SymbolLookup("MSFT", new SymbolLookupCriteria(category: SymbolCategory.MUTUALFUND), null, new RegionInfo("US"));
                Assert.Equal(new[] { "MSFTX" }, anyCategory.Select(x => x.Name));

                // With exact set, MSF matches nothing, even though MSFT begins with it.
                Assert.Empty(provider.SymbolLookup("MSF", new SymbolLookupCriteria(exact: true), null, null));

                // The search runs against descriptions, so intl finds IBM, whose DescriptionEx
                // holds the full name.
                var description = provider.SymbolLookup("intl", new SymbolLookupCriteria(field: LookupField.Description), null, null).Single();
                Assert.Equal("IBM", description.Name);
                Assert.Equal("International Business Machines", description.DescriptionEx);

                // The dynamic lookup returns its values in a Fields dictionary keyed by CALField.
                // The lowercase prefix jp:72 still resolves to JP:7203.
                var region = provider.SymbolLookupDyn("jp:72", new SymbolLookupCriteria(), null, null).Single();
                Assert.Equal("JP:7203", region.Name);
                Assert.Equal("Toyota Motor", region.Fields[CALField.Description]);
                Assert.Equal((char)3, region.Fields[CALField.ExRight]);

                var queries = new List<string>();
                // Only StartTransaction messages are kept, and the subscription ends after the one
                // lookup, so Single sees exactly the query that lookup sent.
                using (s.Connection.DebugMessages.Where(m => m.StartsWith("StartTransaction")).Subscribe(queries.Add))
                    StandIn.InCulture("de-DE", () => provider.SymbolLookup("MSFT", SymbolLookupCriteria.CreateOptionChain(expDateBelow: new DateTime(2026, 12, 31), expDateAbove: new DateTime(2026, 6, 1)), null, null).ToList());
                // The expected dates use slashes and month-first order, so the query must not take
                // its date format from the current culture. Under de-DE, 12/31/2026 would
                // otherwise read 31.12.2026.
                Assert.Contains(" AND 606=\"12/31/2026\" AND 605=\"06/01/2026\"", queries.Single());
            }
        }

        [Fact]
        public void GetSymbolReadsOneSymbol_BlankIsEmpty_UnknownFails()
        {
            using (var s = new StandIn())
            {
                var provider = new CALSymbolDataProvider(s.Connection);

                // The surrounding spaces must not stop the match. A blank name gives a symbol with
                // a null Name rather than an error, and an unknown name throws CALBlockException
                // carrying EX_INVALID_SYMBOL.
                var ibm = provider.GetSymbol(" IBM ");
                Assert.Equal("NYSE", ibm.Exchange);
                Assert.Equal(LocaleIdentifier.EnglishUS, ibm.ClientLocaleId);
                Assert.Equal(0.01m, ibm.MinMove);
                Assert.Null(provider.GetSymbol(" ").Name);
                var error = Assert.Throws<CALBlockException>(() => provider.GetSymbol("NOPE"));
                Assert.Equal(ExtendedTransactionStatus.EX_INVALID_SYMBOL, error.ExtendedStatus);
            }
        }

        [Fact]
        public void SymbolListsAndTheirSymbols()
        {
            using (var s = new StandIn())
            {
                ISymbolListProvider provider = new CALSymbolListProvider(s.Connection);

                // The data file holds exactly two lists, and the first one's symbols come back in
                // list order.
                var lists = provider.GetAllSymbolLists().ToList();
                Assert.Equal(2, lists.Count);
                Assert.Equal("1001", lists[0].ID);
                Assert.Equal("/United States/Stocks/Volume/Most Active", lists[0].Path);
                Assert.Equal("Percent", lists[1].CriteriaFormatCode);

                var symbols = provider.GetSymbols(lists[0]).ToList();
                Assert.Equal(new[] { "MSFT", "IBM", "MSFTX" }, symbols.Select(x => x.Name));
                Assert.Equal("NYSE", symbols[1].Exchange);
                Assert.Equal("Intl Business Machines", symbols[1].Description);

                // Requesting list 1002 under ja-JP must keep the non-ASCII description intact.
                var unicode = provider.GetSymbols("1002", new CultureInfo("ja-JP")).Single();
                Assert.Equal("トヨタ自動車", unicode.Description);
            }
        }

        [Fact]
        public void HotListSendsItsQuotes_FilteredAndAgainOnChange()
        {
            using (var s = new StandIn())
            {
                var provider = new CALSymbolListProvider(s.Connection);
                var lists = new BlockingCollection<IList<FullQuote>>();
                using (provider.GetHotList("1001", 10).Subscribe(lists.Add))
                {
                    // The first item is the whole list. After Change rewrites IBM's row, another
                    // whole list arrives, with IBM still at index 1 and showing the new last price
                    // of 192.00.
                    Assert.Equal(new[] { "MSFT", "IBM", "MSFTX" }, StandIn.Next(lists).Select(q => q.Symbol));
                    s.Server.Change("SYMBOL_DATA", 31, "IBM", "431=p:192.00");
                    Assert.Equal(192.00m, StandIn.Next(lists)[1].Last);
                }

                // Keeps quotes whose last trade is greater than 100, so MSFT and IBM pass and
                // MSFTX is left out.
                var filter = new HotlistFilterDefinition
                {
                    Take = 60,
                    Filter = new List<ScanCriteria> { new ScanCriteria(new ScanItem(ScanItem.FieldId.LASTTRADE), ScanOperator.CmpOp.Greater, new ScanItem("100")) }
                };
                // Timeout turns a silent stream into a failing test, and Take(1).Wait blocks only
                // for the first list.
                var filtered = provider.GetHotList("1001", filter).Timeout(StandIn.Wait).Take(1).Wait();
                Assert.Equal(new[] { "MSFT", "IBM" }, filtered.Select(q => q.Symbol));
                Assert.Equal(3.20m, filtered[0].HotlistCriteriaValue);
                // An unknown list id is expected to yield an empty list rather than an error or no
                // item at all.
                Assert.Empty(provider.GetHotList("9999").Timeout(StandIn.Wait).Take(1).Wait());
            }
        }

        [Fact]
        public void Level2GivesTheHistoryThenRealTimeOrdersWithBookNames()
        {
            using (var s = new StandIn())
            using (var provider = new CALMarketDataProvider(s.Connection))
            {
                Assert.Equal(new[] { "ARCA", "BATS" }, provider.ECNBooks.Select(b => b.Name));

                var orders = new BlockingCollection<Level2Data>();
                using (provider.GetLevel2Data(new Level2DataQueryCriteria { Symbol = "MSFT" }).Subscribe(orders.Add))
                {
                    // Exactly three history orders come before anything real-time, and only the
                    // last is flagged EndOfHistory.
                    var history = Enumerable.Range(0, 3).Select(i => StandIn.Next(orders)).ToList();
                    Assert.Equal(new[] { OrderFlag.History, OrderFlag.History, OrderFlag.EndOfHistory }, history.Select(o => o.Flag));
                    Assert.Equal(new[] { "GSCO", "ARCA", "BATS" }, history.Select(o => o.Name));
                    Assert.Equal(MarketMakerType.Ask, history[1].Type);
                    Assert.Equal(423.60m, history[1].Price);
                    Assert.Equal(new DateTime(2026, 3, 2, 14, 30, 3), history[2].DateTime);

                    // A row appended after the history must arrive as a single RealTime order,
                    // named BATS and with ID 4.
                    s.Server.AddRow("NASDAQ_LEVELII", "31=s:MSFT|108=u:4|343=s:|351=i:0|344=u:100|345=T:14:31:00|350=D:2026-03-02|346=p:423.52|348=u:1|349=u:2|445=i:66|446=s:R4|448=i:1");
                    var realTime = StandIn.Next(orders);
                    Assert.Equal(OrderFlag.RealTime, realTime.Flag);
                    Assert.Equal("BATS", realTime.Name);
                    Assert.Equal(4, realTime.ID);
                }
            }
        }
    }
}
