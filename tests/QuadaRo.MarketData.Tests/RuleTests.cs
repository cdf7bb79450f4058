/*
 * Checks rules that need no StandIn: parsing and rebuilding session strings, building chart
 * queries from bar criteria, reading binary fundamental records, reading block status flags and
 * cell values, scaling feed prices, converting Unix times, reading exchange entitlements, and
 * configuring log4net. Each test builds its input by hand and calls the rule directly, so a
 * failure points at one rule. The Record helper assembles fundamental records byte by byte for
 * CALFundamentalRecordBuilder.Build, and the Block helper makes blocks that hold only a status and
 * an extended status.
 */
using System;
using System.IO;
using System.Text;
using log4net;
using log4net.Core;
using log4net.Repository.Hierarchy;
using QuadaRo.MarketData.Common;
using QuadaRo.MarketData.Interop.CAL;
using QuadaRo.MarketData.Interop.CAL.Extensions;
using QuadaRo.MarketData.Interop.CAL.Fundamentals;
using Xunit;
using Block = QuadaRo.MarketData.Interop.CAL.DataGroup.Types.Block;

namespace QuadaRo.MarketData.Tests
{
    public class SessionRuleTests
    {
        [Fact]
        public void SessionStringIsParsedWithTheExchangeOffsetAndBuiltBack()
        {
            // The second argument shifts exchange time by -300 minutes. "2010,2400" starts 2010
            // minutes into the week, which is 1 day and 570 minutes, Monday 09:30; that becomes
            // 14:30Z, and the session runs 2400 − 2010 = 390 minutes to 21:00Z.
            var sessions = new Sessions("2:2010,2400,0,2,1;3450,3840,5,0,0", -300);

            Assert.Equal(2, sessions.Count);
            var monday = sessions[0];
            Assert.Equal(DayOfWeek.Monday, monday.Day);
            Assert.Equal(14, monday.Hour);
            Assert.Equal(30, monday.Minutes);
            Assert.Equal(390, monday.Duration);
            Assert.Equal("14:30Z", monday.StartTime);
            Assert.Equal("21:00Z", monday.EndTime);
            // Each sub-session has five comma-separated parts: start, end, settlement, dribble and
            // reset. So "0,2,1" gives settlement 0, dribble 2 and reset true.
            Assert.Equal(2, monday.Dribble);
            Assert.True(monday.Reset);
            Assert.Equal(DayOfWeek.Tuesday, sessions[1].Day);
            Assert.Equal(5, sessions[1].Settlement);
            Assert.False(sessions[1].Reset);
            // BuildSessions writes the original string back, so parsing and building round-trip.
            Assert.Equal("2:2010,2400,0,2,1;3450,3840,5,0,0", sessions.BuildSessions());
        }

        [Fact]
        public void SubSessionWithoutFiveParts_Throws()
        {
            // A sub-session with only four of its five parts is rejected with
            // ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => new Sessions("1:2010,2400,0,2", 0));
        }

        [Fact]
        public void SessionTypeGivesOneSessionPerWeekDayAndPart()
        {
            Assert.Equal(5, new Sessions(SessionType.Default).Count);
            var prePost = new Sessions(SessionType.USEQPreAndPost);
            // USEQPreAndPost gives 15 sessions, three parts for each of the five weekdays, and the
            // third of them, prePost[2], lasts 240 minutes.
            Assert.Equal(15, prePost.Count);
            Assert.Equal(240, prePost[2].Duration);
        }
    }

    public class BarQueryRuleTests
    {
        [Fact]
        public void CriteriaWithoutStartDateOrBarsBack_Throws()
        {
            // Criteria need either a start date or a bar count, and an end date earlier than the
            // start date is also rejected.
            Assert.Throws<ArgumentException>(() => new BarQueryCriteria(1, ChartResolutionUnit.Daily));
            Assert.Throws<ArgumentException>(() => new BarQueryCriteria(1, ChartResolutionUnit.Daily,
                startDate: new DateTime(2026, 3, 5, 0, 0, 0, DateTimeKind.Utc), endDate: new DateTime(2026, 3, 2, 0, 0, 0, DateTimeKind.Utc)));
        }

        [Fact]
        public void StartDateQueryAdvisesFromTheExchangeDate()
        {
            var criteria = new BarQueryCriteria(5, ChartResolutionUnit.Minute, startDate: new DateTime(2026, 3, 2, 14, 30, 0, DateTimeKind.Utc));

            // The 14:30 UTC start is shifted by the -5 hour offset, so the query carries the
            // exchange date 03/02/2026 and the time 09:30:00.
            var cql = BarChartQuery<PriceBar>.CqlQuery(criteria, "MSFT", TimeSpan.FromHours(-5));

            Assert.Equal("ADVISE CHART(BARCHART,5,Minute,201) FROM SYMBOL_DATA WHERE 31=\"MSFT\" AND 276=\"03/02/2026\" AND 478=\"09:30:00\" AND 298=\"\" AND 458=\"2\" AND 466=\"21\"", cql);
            // Building the query a second time gives the same text, so CqlQuery leaves the
            // criteria it reads unchanged.
            Assert.Equal(cql, BarChartQuery<PriceBar>.CqlQuery(criteria, "MSFT", TimeSpan.FromHours(-5)));
        }

        [Fact]
        public void EndDateQueryIsARequestWithBothDates()
        {
            var criteria = new BarQueryCriteria(1, ChartResolutionUnit.Daily, startDate: new DateTime(2026, 3, 2, 0, 0, 0, DateTimeKind.Utc),
                endDate: new DateTime(2026, 3, 6, 0, 0, 0, DateTimeKind.Utc), customerId: 77);

            var cql = BarChartQuery<ConversionBar>.CqlQuery(criteria, "EURUSD");

            // With an end date the query is a one-off REQUEST rather than an ADVISE and carries
            // both dates, and customer id 77 comes last.
            Assert.StartsWith("REQUEST CHART(CONVERSIONCHART,1,Daily,521) FROM SYMBOL_DATA WHERE 31=\"EURUSD\" AND 276=\"03/02/2026\" AND 478=\"00:00:00\" AND 228=\"03/06/2026\" AND 303=\"00:00:00\" AND ", cql);
            Assert.EndsWith(" AND 474=\"77\"", cql);
        }

        [Fact]
        public void BarsBackQueryCountsBackFromTodayWithSessions()
        {
            var sessions = new Sessions("1:2010,2400,0,2,1", 0);
            var criteria = new BarQueryCriteria(100, ChartResolutionUnit.Tick, barsBack: 50, sessions: sessions);

            var cql = BarChartQuery<TickBar>.CqlQuery(criteria, "IBM", TimeSpan.Zero, criteria.SessionTimes);

            // With barsBack the query counts back from today's local date, written MM/dd/yyyy in
            // the invariant culture. The session string is appended unchanged at the end.
            Assert.StartsWith("ADVISE CHART(TICKCHART,100,201) FROM SYMBOL_DATA WHERE 31=\"IBM\" AND 228=\"" + DateTime.Now.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture), cql);
            Assert.Contains(" AND 275=\"50\" AND 298=\"\"", cql);
            Assert.EndsWith(" AND 219=\"1:2010,2400,0,2,1\"", cql);
        }
    }

    public class FundamentalRecordRuleTests
    {
        /// <summary>
        /// Writes a 4-byte length, then a version word: 3 for extended, 1 for legacy. An extended
        /// header follows with the word 36, three dates as day, month and 2-byte year, four
        /// attribute bytes, the field id, the type and a 4-byte subtype. A legacy header has four
        /// fixed bytes, the field id, the type and a zero subtype. The value and 16 zero bytes come
        /// last.
        /// </summary>
        static byte[] Record(bool extended, ushort fieldId, ushort type, Action<BinaryWriter> value, byte[] attributes = null, uint subType = 0)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            w.Write(0u);
            w.Write(extended ? 3u : 1u);
            if (extended)
            {
                w.Write(36u);
                foreach (var day in new byte[] { 31, 28, 15 })
                {
                    w.Write(day); w.Write((byte)(day == 31 ? 12 : 2)); w.Write((ushort)(day == 31 ? 2025 : 2026));
                }
                w.Write(attributes ?? new byte[4]);
                w.Write(fieldId); w.Write(type); w.Write(subType);
            }
            else
            {
                w.Write(new byte[] { 1, 1, 0xE9, 0x07 });
                w.Write(fieldId); w.Write(type); w.Write(0u);
            }
            value(w);
            w.Write(new byte[16]);
            var bytes = stream.ToArray();
            // The length is patched in last and counts every byte, including itself and the
            // padding. A legacy record holding a double is 4 + 4 + 4 + 2 + 2 + 4 + 8 + 16 = 44
            // bytes.
            BitConverter.GetBytes((uint)bytes.Length).CopyTo(bytes, 0);
            return bytes;
        }

        [Fact]
        public void ExtendedNumericRecordReadsDatesAndResults()
        {
            // Type 0x1 pairs with an 8-byte double. The three dates written by Record become the
            // reporting period 2025-12-31, the announcement 2026-02-28 and the record date
            // 2026-02-15, in that order, and subtype 0x1 makes the attributes Results.
            var record = CALFundamentalRecordBuilder.Build(Record(true, 1201, 0x1, w => w.Write(12.5d), new byte[] { 12, 1, 2, 1 }, 0x1));

            Assert.Equal(1201, record.Field.Id);
            Assert.Equal(12.5m, record.Value);
            Assert.Equal(new DateTime(2025, 12, 31), record.ReportingPeriodDate);
            Assert.Equal(new DateTime(2026, 2, 28), record.AnnouncementDate);
            Assert.Equal(new DateTime(2026, 2, 15), record.RecordDate);
            var results = Assert.IsType<FundamentalRecord.Results>(record.Attributes);
            Assert.Equal(12, results.FiscalMonths);
            Assert.Equal(FundamentalRecord.SettlementType.FullYear, results.FiscalPeriod);
            Assert.Equal(FundamentalRecord.AccountingStandard.SEC, results.Accounting);
            Assert.True(results.Consolidated);
        }

        [Fact]
        public void ExtendedRecordsReadTextDatesAndCapitalTransfers()
        {
            // Type 0x200 values are 512 bytes of UTF-16 text, zero-padded after "Tokyo", and
            // subtype 0x2 makes the attributes a CapitalTransfer.
            var text = new byte[512];
            Encoding.Unicode.GetBytes("Tokyo").CopyTo(text, 0);
            var wide = CALFundamentalRecordBuilder.Build(Record(true, 7, 0x200, w => w.Write(text), new byte[] { 1, 1, 0, 0 }, 0x2));
            Assert.Equal("Tokyo", wide.Value);
            var transfer = Assert.IsType<FundamentalRecord.CapitalTransfer>(wide.Attributes);
            Assert.Equal(FundamentalRecord.OrderOfRights.H, transfer.Order);

            // Type 0x4 values are eight bytes, expected to read as the date and time asserted
            // below. A subtype of 0 gives KeyAttributes.
            var date = CALFundamentalRecordBuilder.Build(Record(true, 8, 0x4, w => w.Write(new byte[] { 2, 3, 0xEA, 0x07, 10, 15, 30, 0 })));
            Assert.Equal(new DateTime(2026, 3, 2, 10, 15, 30), date.Value);
            Assert.IsType<FundamentalRecord.KeyAttributes>(date.Attributes);
        }

        [Fact]
        public void LegacyRecordsReadNumericAndText()
        {
            var numeric = CALFundamentalRecordBuilder.Build(Record(false, 42, 0x1, w => w.Write(-3.25d)));
            Assert.Equal(42, numeric.Field.Id);
            Assert.Equal(-3.25m, numeric.Value);
            // Legacy records have no attribute bytes, so Attributes is null.
            Assert.Null(numeric.Attributes);

            // Legacy text of type 0x2 is 512 bytes of ASCII, zero-padded after the value.
            var text = new byte[512];
            Encoding.ASCII.GetBytes("NYSE").CopyTo(text, 0);
            Assert.Equal("NYSE", CALFundamentalRecordBuilder.Build(Record(false, 43, 0x2, w => w.Write(text))).Value);
        }

        [Fact]
        public void RecordsFollowOneAnotherInAStream()
        {
            var first = Record(false, 1, 0x1, w => w.Write(1d));
            var second = Record(false, 2, 0x1, w => w.Write(2d));
            // Both records are read from one stream, so each Build(reader) call has to stop at the
            // end of its own record for the second value to come out as 2.
            var reader = new BinaryReader(new MemoryStream(Concat(first, second)));

            Assert.Equal(1m, CALFundamentalRecordBuilder.Build(reader).Value);
            Assert.Equal(2m, CALFundamentalRecordBuilder.Build(reader).Value);
        }

        static byte[] Concat(byte[] a, byte[] b)
        {
            var all = new byte[a.Length + b.Length];
            a.CopyTo(all, 0);
            b.CopyTo(all, a.Length);
            return all;
        }
    }

    public class BlockStatusRuleTests
    {
        static Block Block(TransactionStatus status, ExtendedTransactionStatus extended = ExtendedTransactionStatus.EX_NONE)
        {
            return new Block { Status = (ulong)status, ExtendedStatus = extended };
        }

        [Fact]
        public void HistoryBlocksArePendingUntilTheLast()
        {
            var pending = Block(TransactionStatus.History | TransactionStatus.Pending);
            var last = Block(TransactionStatus.History);

            // History blocks flagged Pending are still arriving. The History block without Pending
            // is the last one and completes the history.
            Assert.True(pending.Pending());
            Assert.False(pending.HistoryComplete());
            Assert.False(last.Pending());
            Assert.True(last.HistoryComplete());
            // A Done block is not history, so it does not report HistoryComplete.
            Assert.False(Block(TransactionStatus.Done).HistoryComplete());
        }

        [Fact]
        public void InvalidSymbolIsANonFatalErrorNamedInItsMessage()
        {
            var block = Block(TransactionStatus.Error | TransactionStatus.EXTENDED_STATUS_MSG, ExtendedTransactionStatus.EX_INVALID_SYMBOL);

            Assert.True(block.HasError());
            Assert.True(block.HasNonFatalError());
            Assert.False(block.HasFatalError());
            // With EXTENDED_STATUS_MSG set, ErrorMsg names the extended status.
            Assert.Equal("Error, EX_INVALID_SYMBOL", block.ErrorMsg());
        }

        [Fact]
        public void ErrorsWithoutAKnownCauseAreFatal_WarningsAreNoErrors()
        {
            // EX_TERROR is fatal by itself, and Error with NoData is non-fatal. An EX_WARNING on a
            // Done block is not an error, and neither is Error combined with Pending.
            Assert.True(Block(TransactionStatus.EX_TERROR).HasFatalError());
            Assert.True(Block(TransactionStatus.Error | TransactionStatus.NoData).HasNonFatalError());
            Assert.False(Block(TransactionStatus.Done, ExtendedTransactionStatus.EX_WARNING).HasError());
            Assert.False(Block(TransactionStatus.Error | TransactionStatus.Pending).HasError());
            Assert.True(Block(TransactionStatus.DataFeedNotConnected).HasOfflineNotification());
        }

        [Fact]
        public void ADateCellWithoutAValueReadsZero()
        {
            // The cell has a field id and the DATE type but no value set.
            var cell = new Block.Types.Table.Types.Row.Types.Cell { FieldId = 102, FieldType = FieldType.DATE };

            Assert.Equal(0, cell.Value());
            // Asked for a long, the empty date converts to 0L instead of an int.
            Assert.Equal(0L, cell.Value(typeof(long)));
        }
    }

    public class PriceAndEntitlementRuleTests
    {
        [Fact]
        public void FeedDataPriceScalesByItsType()
        {
            // The price type sets the scale: 12345 with type 2 is 123.45, and fract_8 counts
            // eighths, so 13 becomes 13 / 8 = 1.625.
            Assert.Equal(123.45m, new FeedDataPrice(12345, 2).as_decimal());
            Assert.Equal(1.625m, new FeedDataPrice(13, (uint)FeedDataPrice.price_type.fract_8).as_decimal());
            Assert.Equal(0.07m, new FeedDataPrice(7, 99).as_decimal());
        }

        [Fact]
        public void UnixTimeCountsSecondsFrom1970()
        {
            // 1772461800 seconds after 1970-01-01 is 2026-03-02 14:30:00.
            Assert.Equal(new DateTime(2026, 3, 2, 14, 30, 0), 1772461800u.AsCALDateTime(CALDateTimeFormat.UnixTime));
        }

        [Fact]
        public void ExchangeEntitlementsReadTheLevelOneAccessOfAnExchange()
        {
            // Entries are separated by '+', with the exchange id first. The empty ",," entry and
            // the short "9,1" entry do not break parsing, and only exchange 1 gets RealTime.
            var entitlements = new ExchangeEntitlements("1,1,0+7,0,2+,,+9,1");

            Assert.Equal(Level1DataAccess.RealTime, entitlements.GetExchangeDataAccessLevel(1));
            Assert.Equal(Level1DataAccess.None, entitlements.GetExchangeDataAccessLevel(7));
            Assert.Equal(Level1DataAccess.None, entitlements.GetExchangeDataAccessLevel(9));
            // An empty string grants access to no exchange.
            Assert.Equal(Level1DataAccess.None, new ExchangeEntitlements("").GetExchangeDataAccessLevel(1));
        }
    }

    public class ModuleInitializerTests
    {
        [Fact]
        public void RunConfiguresLog4NetFromTheShippedConfig()
        {
            // Run configures the log4net repository of ModuleInitializer's assembly, which the
            // test reads back, and the shipped config sets the root level to Warn.
            ModuleInitializer.Run();

            var hierarchy = (Hierarchy)LogManager.GetRepository(typeof(ModuleInitializer).Assembly);
            Assert.True(hierarchy.Configured);
            Assert.Equal(Level.Warn, hierarchy.Root.Level);
        }
    }
}
