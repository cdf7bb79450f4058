/*
 * Holds one symbol's full quote as plain properties filled from CAL fields. Each settable property
 * declared here, apart from the TurnOver alias, carries a CALField attribute naming its source
 * field, with optional Unicode field, date format, extended flag or type override. Read-only
 * properties compute net change, percentage change, a combined daily timestamp, fractional display
 * and the asset type and currency names from stored values on each read, so they follow the latest
 * sets. ExRightsTSE passes incoming values through BaseQuote.AdjustExRightsTse. Two static helpers
 * turn a 52-week month and day into the latest matching date not after a given moment, and into an
 * ISO 8601 string.
 */
using System;
using QuadaRo.MarketData.Interop.CAL;

namespace QuadaRo.MarketData.Common
{
    public class FullQuote : BaseQuote
    {
        /// <summary>
        /// Members after All take implicit values counting up from 1, so USD is 1 and CAD is 2.
        /// Currency relies on this order, so inserting or reordering members changes the name every
        /// later code maps to.
        /// </summary>
        public enum SupportedCurrency : int
        {
            All = 0,
            USD,
            CAD,
            ARS,
            AMD,
            AUD,
            ATS,
            AZM,
            BHD,
            BDT,
            BBD,
            BYB,
            BEF,
            BMD,
            BOB,
            BWP,
            BRL,
            BGL,
            CLP,
            CNY,
            COP,
            CRC,
            HRK,
            CYP,
            CZK,
            DKK,
            ECS,
            EGP,
            SVC,
            EEK,
            EUR,
            FJD,
            FIM,
            FRF,
            DEM,
            GHC,
            GRD,
            HNL,
            HKD,
            HUF,
            ISK,
            INR,
            IDR,
            IRR,
            IEP,
            ILS,
            ITL,
            XOF,
            JMD,
            JPY,
            JOD,
            KZT,
            KES,
            KRW,
            KWD,
            LVL,
            LTL,
            LUF,
            MKD,
            MYR,
            MTL,
            MUR,
            MXN,
            MNT,
            MAD,
            NAD,
            NLG,
            NZD,
            NGN,
            NOK,
            OMR,
            PKR,
            PAB,
            PYG,
            PEN,
            PHP,
            PLN,
            PTE,
            ROL,
            RUB,
            SAR,
            SGD,
            SKK,
            SIT,
            ZAR,
            ESP,
            LKR,
            SZL,
            SEK,
            CHF,
            TWD,
            TJR,
            THB,
            TTD,
            TND,
            TRL,
            UAH,
            GBP,
            UYU,
            UZS,
            VEB,
            YUM,
            ZWD
        }

        /// <summary>
        /// Backing field for Category. It starts at 254 rather than 0, so until Category is set,
        /// AssetType gives the SymbolCategory name for 254, or null if that enum has no such
        /// member.
        /// </summary>
        private uint category = 254;

        //NOTE: 11/19/2013 8.7 - Added
        [CALField(CALField.SymbolRoot)]
        public string SymbolRoot { get; set; }

        //NOTE: 11/19/2013 8.7 - Addded
        [CALField(CALField.UnderlyingName)]
        public string Underlying { get; set; }

        //NOTE: 11/19/2013 8.7 - Added
        public string AssetType { get { return Enum.GetName(typeof(SymbolCategory), (SymbolCategory)Category); } }

        /// <summary>
        /// UnicodeField names a second field id for the same text, alongside the main Description
        /// field.
        /// </summary>
        [CALField(CALField.Description, UnicodeField = CALField.DescriptionEx)]
        public string Description { get; set; }

        [CALField(CALField.ExchangeListed)]
        public string Exchange { get; set; }

        [CALField(CALField.UMDSEntitleExchange)]
        public uint ExchangeID { get; set; }

        [CALField(CALField.DailyOpen)]
        public decimal Open { get; set; }

        [CALField(CALField.DailyHigh)]
        public decimal High { get; set; }

        [CALField(CALField.DailyLow)]
        public decimal Low { get; set; }

        [CALField(CALField.DailyPreviousClose)]
        public decimal PreviousClose { get; set; }

        [CALField(CALField.DailyClose)]
        public decimal Close { get; set; }

        [CALField(CALField.DailyLast)]
        public decimal Last { get; set; }

        [CALField(CALField.DailyOpenInterest)]
        public int DailyOpenInterest { get; set; }

        [CALField(CALField.Ask)]
        public decimal Ask { get; set; }

        [CALField(CALField.AskSize)]
        public uint AskSize { get; set; }

        [CALField(CALField.Bid)]
        public decimal Bid { get; set; }

        [CALField(CALField.BidSize)]
        public uint BidSize { get; set; }

        //The absolute amount the price has changed since the close
        public decimal NetChange
        {
            get
            {
                // Recomputed on every read. For example, Last 98.5 and PreviousClose 100 give
                // -1.5.
                return Last - PreviousClose;
            }
        }

        //The percentage that the price has changed since the close
        public decimal NetChangePct
        {
            get
            {
                // Returns 0 when either price is 0, which avoids dividing by a zero PreviousClose.
                // Otherwise, Last 105 and PreviousClose 100 give (5 × 100) / 100 = 5.
                if (Last != 0M && PreviousClose != 0M)
                    return ((Last - PreviousClose) * 100) / PreviousClose;
                return 0.0M;
            }
        }

        //The high price over the 52 week period ending yesterday
        [CALField(CALField.UMDS12MonthHigh)]
        public decimal High52Week { get; set; }

        //The low price over the 52 week period ending yesterday
        [CALField(CALField.UMDS12MonthLow)]
        public decimal Low52Week { get; set; }

        //The month of the 52 week high
        [CALField(CALField.UMDS12MonthHighMonth)]
        public int High52WeekMonth { get; set; }

        //The day of the 52 week high
        [CALField(CALField.UMDS12MonthHighDay)]
        public int High52WeekDay { get; set; }

        //The month of the 52 week low
        [CALField(CALField.UMDS12MonthLowMonth)]
        public int Low52WeekMonth { get; set; }

        //The day of the 52 week low
        [CALField(CALField.UMDS12MonthLowDay)]
        public int Low52WeekDay { get; set; }


        [CALField(CALField.DailyVolumeTotal)]
        public uint Volume { get; set; }

        [CALField(CALField.DailyPreviousVolumeTotal)]
        public uint PreviousVolume { get; set; }

        [CALField(CALField.CurrencyCode)]
        public uint CurrencyCode { get; set; }

        /// <summary>
        /// Nullable, so a strike that was never set stays null rather than 0.
        /// </summary>
        [CALField(CALField.Strike, OverrideType = CalDataType.FloatValue)]
        public decimal? StrikePrice { get; set; }

        [CALField(CALField.CountryCode)]
        public string CountryCode { get; set; }

        [CALField(CALField.UMDSDisplayType)]
        public uint DisplayType { get; set; }

        [CALField(CALField.NameExtension)]
        public string NameExt { get; set; }

        /// <summary>
        /// OverrideType is DoubleValue here, while StrikePrice and MinMove use FloatValue.
        /// </summary>
        [CALField(CALField.PointValue, OverrideType = CalDataType.DoubleValue)]
        public decimal PointValue { get; set; }

        /// <summary>
        /// Returns the minimum value by which the symbol's price can increment or
        /// decrement.  Primarily used to determine degree of precision to display
        /// prices with.
        /// </summary>
        [CALField(CALField.MinMove, OverrideType = CalDataType.FloatValue)]
        public decimal MinMove { get; set; }

        /// <summary>
        /// DateFormat picks one of the formats AsCALDateTime converts. For OmegaDateTime that is a
        /// day count from 1900-01-01, less 2.
        /// </summary>
        [CALField(CALField.ExpirationDate, DateFormat=CALDateTimeFormat.OmegaDateTime)]
        public DateTime ContractExpireDate { get; set; }

        /// <summary>
        /// ExtendedField is set here, on ForexLoseFactor and on PutVolume and CallVolume, and on no
        /// other property in this class.
        /// </summary>
        [CALField(CALField.BarConversionWinning, ExtendedField = true)]
        public decimal ForexWinFactor { get; set; }

        [CALField(CALField.BarConversionLoosing, ExtendedField = true)]
        public decimal ForexLoseFactor { get; set; }

        [CALField(CALField.UnitOfTrade)]
        public uint UnitOfTrade { get; set; }

        /// <summary>
        /// For stocks listed with NASDAQ, the tiering level (tier 1, tier 2, tier 3, etc); not 
        /// included with NASDAQ Basic.
        /// </summary>
        [CALField(CALField.TickSizeTier)]
        public int TickSizeTier { get; set; }

        [CALField(CALField.TurnOver)]
        public long Turnover { get; set; }

        /// <summary>
        /// Alias without an attribute. Reads and writes go through Turnover, so both names show the
        /// same value and only Turnover is tagged with a CAL field.
        /// </summary>
        public long TurnOver
        {
            get { return Turnover; }
            set { Turnover = value; }
        }

        [CALField(CALField.IndustryCode)]
        public string IndustryCode { get; set; }

        [CALField(CALField.SectorName)]
        public string SectorName { get; set; }

        [CALField(CALField.DailyOpenTime)]
        public TimeSpan DailyOpenTime { get; set; }

        [CALField(CALField.DailyHighTime)]
        public TimeSpan DailyHighTime { get; set; }

        [CALField(CALField.DailyLowTime)]
        public TimeSpan DailyLowTime { get; set; }

        [CALField(CALField.DailyLastTime)]
        public TimeSpan DailyLastTime { get; set; }

        /// <summary>
        /// Raw day count. DailyDateTime combines it with DailyTime.
        /// </summary>
        [CALField(CALField.DailyDate)]
        public uint DailyDate { get; set; }

        [CALField(CALField.DailyTime)]
        public TimeSpan DailyTime { get; set; }

        public DateTimeOffset DailyDateTime
        {
            get
            {
                // DailyDate is read as an OmegaDateTime day count and DailyTime's whole seconds
                // are added; the uint cast drops any fraction. The result is placed at offset
                // zero. For example, DailyDate 5 with 09:30 gives 1900-01-04T09:30:00+00:00, and a
                // DailyDate below 2 gives DateTime.MinValue.
                return new DateTimeOffset(DailyDate.AsCALDateTimeOrMinValue((uint)DailyTime.TotalSeconds, CALDateTimeFormat.OmegaDateTime), TimeSpan.Zero);
            }
        }

        /// <summary>
        /// Goes through the backing field, so the 254 start value holds until a value is assigned.
        /// </summary>
        [CALField(CALField.Category)]
        public uint Category
        {
            get { return category; }
            set { category = value; }
        }

        [CALField(CALField.UMDSBitFlags)]
        public uint BitFlags { get; set; }

        /// <summary>
        /// Returns true if the record represents security with a fractional display.
        /// </summary>
        public bool FractionalDisplay
        {
            get
            {
                // Inclusive range on DisplayType: 7 and 22 give true, and 6 and 23 give false.
                return (DisplayType >= 7 && DisplayType <= 22);
            }
        }

        public string Currency
        {
            // Casts CurrencyCode to SupportedCurrency by number, so 2 gives "CAD". A code with no
            // matching member makes Enum.GetName return null.
            get { return Enum.GetName(typeof(SupportedCurrency), (SupportedCurrency)CurrencyCode); }
        }

        [CALField(CALField.PutVolume, ExtendedField = true)]
        public uint PutVolume { get; set; }

        [CALField(CALField.CallVolume, ExtendedField = true)]
        public uint CallVolume { get; set; }

        [CALField(CALField.MinPrice)]
        public decimal MinPrice { get; set; }

        [CALField(CALField.MaxPrice)]
        public decimal MaxPrice { get; set; }


        /// <summary>
        /// BidTypeCode and AskTypeCode compute their codes from BidType and AskType through
        /// ToTypeCode on every read, so they follow each new set.
        /// </summary>
        [CALField(CALField.BidType)]
        public CAL.QuoteType BidType { get; set; }

        [CALField(CALField.AskType)]
        public CAL.QuoteType AskType { get; set; }

        //NOTE: 11/19/2013 8.7 - Added new property for single char indicator used for Sometaro bid type
        public string BidTypeCode { get { return BidType.ToTypeCode(); } }

        //NOTE: 11/19/2013 8.7 - Added new property for single char indicator used for Sometaro ask type
        public string AskTypeCode { get { return AskType.ToTypeCode(); } }

        /// <summary>
        /// TradeTypeCode reads this value through ToTypeCode the same way.
        /// </summary>
        [CALField(CALField.TradeType)]
        public CAL.TradeType TradeType { get; set; }
        
        //NOTE: 11/19/2013 8.7 - Added new property for single char indicator used for Sometaro trade type
        public string TradeTypeCode { get { return TradeType.ToTypeCode(); } }

        /// <summary>
        /// Holds the already adjusted ex-rights value and defaults to 0.
        /// </summary>
        private int _exRightsTse = 0;
        [CALField(CALField.ExRight)]
        public int ExRightsTSE
        {
            get { return _exRightsTse; }
            // Adjusts on every set: 53 ('5') is stored as 5, 32 (space) as 0, and other values
            // unchanged. Setting an already converted value again leaves it as it is.
            set { _exRightsTse = AdjustExRightsTse(value); }
        }

        [CALField(CALField.HotListCriteriaValue)]
        public decimal HotlistCriteriaValue { get; set; }

        /// <summary>
        /// Finds the latest midnight-UTC date with this month and day that is not after now.
        /// </summary>
        public static DateTimeOffset Calculate52WeekDateTime(int month, int day, DateTimeOffset now)
        {
            var year = now.Year;
            // If the day doesn't exist in that month this year, the search starts a year earlier.
            // For example, 29 February with now in 2025 tries 2024-02-29. DateTime.DaysInMonth
            // throws for a month outside 1 to 12.
            if (day > DateTime.DaysInMonth(year, month))
            {
                year--;
            }
            var candidate = new DateTimeOffset(year, month, day, 0, 0, 0, TimeSpan.Zero);
            // A date still ahead of now moves back a year: month 6, day 15 with now 2024-03-10
            // gives 2023-06-15. AddYears(-1) on 29 February lands on 28 February of the year
            // before.
            if (candidate > now)
            {
                candidate = candidate.AddYears(-1);
            }
            return candidate;
        }

        public static string Calculate52WeekDateTimeString(int month, int day, DateTimeOffset now)
        {
            // A zero month or day, the default of the unset 52-week month and day properties,
            // gives an empty string without calling the date helper, which would throw on a zero
            // month or day.
            if (month == 0 || day == 0)
            {
                return String.Empty;
            }
            // Otherwise formats with the round-trip "o" pattern, for example
            // 2023-06-15T00:00:00.0000000+00:00.
            return Calculate52WeekDateTime(month, day, now).ToString("o");
        }
    }
}
