using System;

namespace QuadaRo.MarketData.Common
{
    /// <summary>
    /// Flags: a bar can carry several statuses at once, so RealTime | EndOfHistory is 0x11, and a
    /// single status is tested with HasFlag or a bitwise AND.
    /// </summary>
    [Flags]
    public enum BarStatus
    {
        RealTime = 0x1,
        Ghost = 0x2,
        EndOfHistory = 0x10,
        Empty = 0x20,
        Unknown = 0x40
    }

    /// <summary>
    /// No member has an explicit value, so Tick is 0 through Monthly as 4, and inserting a member
    /// in the middle renumbers every member after it.
    /// </summary>
    public enum ChartResolutionUnit
    {
        Tick,
        Minute,
        Daily,
        Weekly,
        Monthly
    }

    public enum ChartType
    {
        Default
    }

    public enum SessionType
    {
        Default,
        USEQPre,
        USEQPost,
        USEQPreAndPost
    }

    public enum SymbolListType
    {
        Global = 0
    }

    public enum SymbolLookupType
    {
        All = 0,
        Symbols = 1,
        OptionChains = 2
    }

    /// <summary>
    /// The CAL symbol categories; a quote's AssetType is the name of its category.
    /// </summary>
    public enum SymbolCategory
    {
        FUTURE = 0,
        FUTUREOPTION = 1,
        STOCK = 2,
        STOCKOPTION = 3,
        INDEX = 4,
        CURRENCYOPTION = 5,
        MUTUALFUND = 6,
        MONEYMARKETFUND = 7,
        INDEXOPTION = 8,
        CASHEQUITY = 9,
        BOND = 10,
        SPREAD = 11,
        FOREX = 12
    }

    public enum LookupField
    {
        Symbol,
        Description
    }

    public enum LookupFilter
    {
        None = 0
    }

    public enum OptionChainMask
    {
        Neither = 0,
        Composites = 1
    }

    public enum OptionType
    {
        Both = 0
    }

    public enum OptionChainExpiration
    {
        Both = 0
    }

    public enum OptionChainStrikes
    {
        All = 0
    }

    public enum ExpirationStyle
    {
        American = 0,
        European = 1
    }

    /// <summary>
    /// The underlying type is uint, and the values are Windows locale identifiers: 1033 for English
    /// (United States) and 1041 for Japanese.
    /// </summary>
    public enum LocaleIdentifier : uint
    {
        EnglishUS = 1033,
        Japanese = 1041
    }

    public enum HotlistCriteriaFormat
    {
        None = 0,
        Number = 1,
        Price = 2,
        Percent = 3
    }

    public enum MarketMakerType
    {
        Bid = 0,
        Ask = 1
    }

    /// <summary>
    /// UPDATE and ECN_BOOK are separate bits, so one status can hold both as 0x3.
    /// </summary>
    [Flags]
    public enum Level2DataStatus
    {
        UPDATE = 0x1,
        ECN_BOOK = 0x2
    }

    /// <summary>
    /// The values follow declaration order, so RealTime is 0, History 1 and EndOfHistory 2.
    /// </summary>
    public enum OrderFlag
    {
        RealTime,
        History,
        EndOfHistory
    }

    public enum Level1DataAccess
    {
        None = 0,
        RealTime = 1
    }
}
