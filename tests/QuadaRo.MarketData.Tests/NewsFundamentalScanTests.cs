/*
 * Tests the news, fundamentals and scan providers, each built on the connection of a fresh
 * StandIn. Queries go out through the provider, and the tests check what comes back: headline
 * order and filters, story lookup by headline id, field metadata, dated records and their filters,
 * and scan rows with the columns the scan definition asked for. Two tests build a StandIn from a
 * query fragment to check how a provider reports a query that gets no usable answer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuadaRo.MarketData.Common;
using QuadaRo.MarketData.Interop;
using QuadaRo.MarketData.Interop.CAL;
using QuadaRo.MarketData.Interop.CAL.Fundamentals;
using Xunit;

namespace QuadaRo.MarketData.Tests
{
    public class NewsTests
    {
        [Fact]
        public void HeadlinesBySymbolsProviderKeywordsOrAll_NewestFirst()
        {
            using (var s = new StandIn())
            {
                var news = new CALNewsProvider(s.Connection);

                // Headlines come back newest first, so 900002 precedes 900001, and the first
                // headline carries both symbols it is tagged with.
                var msft = news.GetHeadlines(new NewsQueryCriteria(null, 10, 5, new[] { "MSFT" })).ToList();
                Assert.Equal(new[] { "12|900002", "12|900001" }, msft.Select(h => h.Id));
                Assert.Equal(new[] { "IBM", "MSFT" }, msft[0].Symbols);
                Assert.Equal("Dow Jones", msft[0].Provider);
                Assert.Equal(new DateTimeOffset(2026, 3, 2, 15, 40, 0, TimeSpan.Zero), msft[0].DateTime);

                // Naming a provider narrows the result to a single headline, even though two
                // symbols are listed.
                var kyodo = news.GetHeadlines(new NewsQueryCriteria(new[] { "Kyodo" }, 10, 5, new[] { "JP:7203-JP", "MSFT" })).Single();
                Assert.Equal("Toyota raises outlook", kyodo.Headline);

                // A keyword alone, with no symbol list, matches only the headline that mentions
                // it.
                Assert.Equal("12|900002", news.GetHeadlines(new NewsQueryCriteria(null, 10, 5, "cloud")).Single().Id);
                Assert.Equal(new[] { "12|900002", "12|900001" }, news.GetHeadlines(new NewsQueryCriteria(null, 2, 5)).Select(h => h.Id));
            }
        }

        [Fact]
        public void StoryByHeadlineId_UnknownOrMalformedFails()
        {
            using (var s = new StandIn())
            {
                var news = new CALNewsProvider(s.Connection);

                // Story ids have two parts joined by '|'. The story keeps the id it was asked for
                // and the symbols tagged on it.
                var story = news.GetStory("31|900003");
                Assert.Equal("Toyota Motor raised its full-year outlook.", story.Body);
                Assert.Equal("31|900003", story.Id);
                Assert.Equal(new[] { "JP:7203" }, story.Symbols);

                // An id that is well formed but unknown throws StoryNotFoundException, which
                // carries that id. An id without the '|' separator is rejected as an
                // ArgumentException instead.
                Assert.Equal("12|1", Assert.Throws<StoryNotFoundException>(() => news.GetStory("12|1")).StoryId);
                Assert.Throws<ArgumentException>(() => news.GetStory("900003"));
            }
        }
    }

    public class FundamentalTests
    {
        /// <summary>
        /// Builds criteria that run from the first day of fromMonth in 2025 to 2025-12-31;
        /// Dates(7), for example, covers July through December. The settlement type, fiscal months
        /// and consolidation flag are passed through unchanged, and null leaves that filter unset.
        /// </summary>
        static FundamentalQueryCriteria Dates(int fromMonth, FundamentalRecord.SettlementType? period = null, int? months = null, bool? consolidated = null)
        {
            return FundamentalQueryCriteria.Create(new DateTime(2025, fromMonth, 1), new DateTime(2025, 12, 31), null, period, months, consolidated);
        }

        [Fact]
        public void AllFieldsCarryNameDescriptionGroupAndAttributes()
        {
            using (var s = new StandIn())
            {
                var fields = new CALFundamentalsProvider(s.Connection).GetAllFields(new CultureInfo("en-US"), new RegionInfo("US")).ToList();

                // Fields keep the order they arrive in: EPS comes first and the capital-transfer
                // field comes last.
                Assert.Equal(4, fields.Count);
                Assert.Equal(1201, fields[0].Id);
                Assert.Equal("EPS", fields[0].Name);
                Assert.Equal("Earnings per share", fields[0].Description);
                Assert.Equal("Results", fields[0].Group);
                Assert.Equal(FundamentalField.AttributesType.Results, fields[0].Attributes);
                Assert.Equal(FundamentalField.AttributesType.CapitalTransfer, fields[3].Attributes);
            }

            // This StandIn leaves the fundamentals query unanswered, so GetAllFields can only end
            // by timing out.
            using (var s = new StandIn("FROM FUNDAMENTAL", unanswered: true))
            {
                var started = DateTime.UtcNow;
                // The second constructor argument is the provider's own timeout. The elapsed-time
                // check below fails if the call waited as long as StandIn.Wait instead.
                Assert.Throws<TimeoutException>(() => new CALFundamentalsProvider(s.Connection, 1).GetAllFields(null, null));
                Assert.True(DateTime.UtcNow - started < StandIn.Wait, "the provider's own timeout was not used");
            }
        }

        [Fact]
        public void RecordsOfDatedAndDatelessFields_MissingOnesAreNull_FiltersApply()
        {
            using (var s = new StandIn())
            {
                var provider = new CALFundamentalsProvider(s.Connection);
                var fields = provider.GetAllFields(null, null).ToList();

                var all = provider.GetFundamentalRecords("JP:7203", fields, Dates(1)).ToList();
                Assert.Equal(new object[] { 245.50m, 120.10m, 118.00m }, all.Where(r => r.Field.Name == "EPS").Select(r => r.Value));
                // A requested field with no record in the range still yields a record, with a null
                // Value, so callers see every field they asked for.
                Assert.Null(all.Single(r => r.Field.Name == "Sales").Value);
                // CB_UNIT has no date of its own, yet it is still returned for a query bounded by
                // dates.
                Assert.Equal(100m, all.Single(r => r.Field.Name == "CB_UNIT").Value);
                var rights = all.Single(r => r.Field.Name == "Rights");
                Assert.Equal("Gratis", rights.Value);
                Assert.Equal(new DateTime(2025, 6, 30), rights.RecordDate);
                Assert.Equal(FundamentalRecord.TieInClassification.Tie, ((FundamentalRecord.CapitalTransfer)rights.Attributes).Classification);

                // Running under de-DE, whose date format differs from en-US, checks that the date
                // filter gives the same EPS values whatever the thread culture is.
                StandIn.InCulture("de-DE", () =>
                {
                    var secondHalf = provider.GetFundamentalRecords("JP:7203", fields.Take(1), Dates(7)).ToList();
                    Assert.Equal(new object[] { 120.10m, 118.00m }, secondHalf.Select(r => r.Value));
                });
                // Each filter narrows the three EPS values: consolidated from July keeps 120.10,
                // twelve fiscal months keep 245.50, and mid-term settlement keeps two records.
                Assert.Equal(new object[] { 120.10m }, provider.GetFundamentalRecords("JP:7203", fields.Take(1), Dates(7, consolidated: true)).Select(r => r.Value));
                Assert.Equal(new object[] { 245.50m }, provider.GetFundamentalRecords("JP:7203", fields.Take(1), Dates(1, months: 12)).Select(r => r.Value));
                Assert.Equal(2, provider.GetFundamentalRecords("JP:7203", fields.Take(1), Dates(1, FundamentalRecord.SettlementType.MidTerm)).Count());
            }
        }
    }

    public class ScanTests
    {
        [Fact]
        public void ScanSymbolsKeepsWhatTheCriteriaKeep_WithTheirColumns()
        {
            using (var s = new StandIn())
            {
                var provider = new CALSymbolListProvider(s.Connection);

                // A default ScanDefinition applies its default criteria and returns rows keyed by
                // symbol, each with DESCRIPTION and LASTTRADE columns.
                var all = provider.ScanSymbols(new ScanDefinition()).ToList();
                Assert.Equal(new[] { "MSFT", "IBM", "MSFTX" }, all.Select(r => r.Symbol));
                Assert.Equal("Microsoft Corp", all[0].Fields["DESCRIPTION"]);
                Assert.Equal(423.55m, all[0].Fields["LASTTRADE"]);

                // Without the default criteria only the added ones apply. LASTTRADE must exceed
                // 100, while the three comparisons with "DISPLAY" are expected to add columns
                // rather than drop rows.
                var definition = new ScanDefinition(useDefaultCriteria: false);
                definition.Criteria.Add(new ScanCriteria(new ScanItem(ScanItem.FieldId.LASTTRADE), ScanOperator.CmpOp.Greater, new ScanItem("100")));
                definition.Criteria.Add(new ScanCriteria(new ScanItem(ScanItem.FieldId.TOTALVOL), ScanOperator.CmpOp.Equal, new ScanItem("DISPLAY")));
                definition.Criteria.Add(new ScanCriteria(new ScanItem("^PE"), ScanOperator.CmpOp.Equal, new ScanItem("DISPLAY")));
                // A fundamental field scanned for a region is keyed with the region code in front,
                // so JPYRATE for DE becomes "DE:JPYRATE".
                definition.Criteria.Add(new ScanCriteria(ScanItem.Create(new FundamentalField("JPYRATE", FundamentalField.AttributesType.None), new RegionInfo("DE")), ScanOperator.CmpOp.Equal, new ScanItem("DISPLAY")));
                // Excluded removes IBM by symbol, and together with the criteria above it leaves
                // MSFT as the only row.
                definition.Excluded.Add("IBM");
                var kept = provider.ScanSymbols(definition).Single();
                Assert.Equal("MSFT", kept.Symbol);
                Assert.Equal(18250300m, kept.Fields["TOTALVOL"]);
                Assert.Contains("^PE", kept.Fields.Keys);
                Assert.Contains("DE:JPYRATE", kept.Fields.Keys);
            }

            // With this StandIn the scan query is expected to fail, and ScanSymbols must throw
            // CALInteropException rather than return an empty list.
            using (var s = new StandIn("WHERE 365="))
            {
                Assert.Throws<CALInteropException>(() => new CALSymbolListProvider(s.Connection).ScanSymbols(new ScanDefinition()));
            }
        }

        [Fact]
        public void ScanGivesRecordsOfARegion()
        {
            using (var s = new StandIn())
            {
                // The region brings in JP:7203, and Included adds MSFTX next to it, listed after
                // the region's own symbol.
                var definition = new ScanDefinition(region: new RegionInfo("JP"));
                definition.Included.Add("MSFTX");

                // Scan, unlike ScanSymbols, returns each column as a record carrying both its
                // value and the field it came from.
                var results = new CALSymbolListProvider(s.Connection).Scan(definition).ToList();

                Assert.Equal(new[] { "JP:7203", "MSFTX" }, results.Select(r => r.Symbol));
                Assert.Equal(2890m, results[0].Fields["LASTTRADE"].Value);
                Assert.Equal(4, results[0].Fields["LASTTRADE"].Field.Id);
            }
        }
    }
}
