/*
 * Defines bar records for market data, each a subclass of the abstract Bar, which adds a timestamp
 * and status to the price, volume, tick, conversion or option fields of the subclass. Every
 * property except TimeStamp carries a CALFieldAttribute that ties it to one CAL field. IntradayBar
 * and PriceBar map the same thirteen CAL fields and differ only in OpenInterest, which is uint in
 * one and ulong in the other. IntradayBar is marked obsolete and points callers to PriceBar.
 */
using System;
using QuadaRo.MarketData.Interop.CAL;

namespace QuadaRo.MarketData.Common
{
    /// <summary>
    /// Passing false makes uses of IntradayBar compile with a warning, not an error.
    /// </summary>
    [Obsolete("This class is obsolete; use PriceBar instead", false)]
    public class IntradayBar : Bar
    {
        [CALFieldAttribute(CALField.BarOpen)]
        public decimal Open { get; set; }

        [CALFieldAttribute(CALField.BarHigh)]
        public decimal High { get; set; }

        [CALFieldAttribute(CALField.BarLow)]
        public decimal Low { get; set; }

        [CALFieldAttribute(CALField.BarClose)]
        public decimal Close { get; set; }

        [CALFieldAttribute(CALField.BarUpVolume)]
        public ulong UpVolume { get; set; }

        [CALFieldAttribute(CALField.BarDownVolume)]
        public ulong DownVolume { get; set; }

        [CALFieldAttribute(CALField.BarUnchangedVolume)]
        public ulong UnchangedVolume { get; set; }

        [CALFieldAttribute(CALField.BarTotalVolume)]
        public ulong TotalVolume { get; set; }

        [CALFieldAttribute(CALField.BarUpTicks)]
        public uint UpTicks { get; set; }

        [CALFieldAttribute(CALField.BarDownTicks)]
        public uint DownTicks { get; set; }

        [CALFieldAttribute(CALField.BarUnchangedTicks)]
        public uint UnchangedTicks { get; set; }

        [CALFieldAttribute(CALField.BarTotalTicks)]
        public uint TotalTicks { get; set; }

        /// <summary>
        /// IntradayBar's OpenInterest is uint, while PriceBar maps the same CAL field to ulong.
        /// </summary>
        [CALFieldAttribute(CALField.BarOpenInterest)]
        public uint OpenInterest { get; set; }
    }

    /// <summary>
    /// TickBar keeps only the close and the total volume, with TotalVolume as uint rather than the
    /// ulong used by PriceBar and IntradayBar.
    /// </summary>
    public class TickBar : Bar
    {
        [CALFieldAttribute(CALField.BarClose)]
        public decimal Close { get; set; }

        [CALFieldAttribute(CALField.BarTotalVolume)]
        public uint TotalVolume { get; set; }
    }

    /// <summary>
    /// ConversionBar carries two decimal factors mapped to the BarConversionWinning and
    /// BarConversionLoosing CAL fields.
    /// </summary>
    public class ConversionBar : Bar
    {
        [CALFieldAttribute(CALField.BarConversionWinning)]
        public decimal ForexWinFactor { get; set; }

        [CALFieldAttribute(CALField.BarConversionLoosing)]
        public decimal ForexLoseFactor { get; set; }
    }

    public class PriceBar : Bar
    {
        [CALFieldAttribute(CALField.BarOpen)]
        public decimal Open { get; set; }

        [CALFieldAttribute(CALField.BarHigh)]
        public decimal High { get; set; }

        [CALFieldAttribute(CALField.BarLow)]
        public decimal Low { get; set; }

        [CALFieldAttribute(CALField.BarClose)]
        public decimal Close { get; set; }

        [CALFieldAttribute(CALField.BarUpVolume)]
        public ulong UpVolume { get; set; }

        [CALFieldAttribute(CALField.BarDownVolume)]
        public ulong DownVolume { get; set; }

        [CALFieldAttribute(CALField.BarUnchangedVolume)]
        public ulong UnchangedVolume { get; set; }

        [CALFieldAttribute(CALField.BarTotalVolume)]
        public ulong TotalVolume { get; set; }

        [CALFieldAttribute(CALField.BarUpTicks)]
        public uint UpTicks { get; set; }

        [CALFieldAttribute(CALField.BarDownTicks)]
        public uint DownTicks { get; set; }

        [CALFieldAttribute(CALField.BarUnchangedTicks)]
        public uint UnchangedTicks { get; set; }

        [CALFieldAttribute(CALField.BarTotalTicks)]
        public uint TotalTicks { get; set; }

        [CALFieldAttribute(CALField.BarOpenInterest)]
        public ulong OpenInterest { get; set; }
    }

    public class UnderlyingBar : Bar
    {
        [CALFieldAttribute(CALField.BarPutVolume)]
        public uint PutVolume { get; set; }

        [CALFieldAttribute(CALField.BarCallVolume)]
        public uint CallVolume { get; set; }

        /// <summary>
        /// Open interest is signed int here, while the put and call volumes are uint.
        /// </summary>
        [CALFieldAttribute(CALField.BarPutOpenInterest)]
        public int PutOpenInterest { get; set; }

        [CALFieldAttribute(CALField.BarCallOpenInterest)]
        public int CallOpenInterest { get; set; }

        [CALFieldAttribute(CALField.BarImpliedVolatility)]
        public decimal ImpliedVolatility { get; set; }
    }

    /// <summary>
    /// Abstract, so only the derived bar types are created; Status is mapped to CAL, while
    /// TimeStamp has no CAL field attribute.
    /// </summary>
    public abstract class Bar
    {
        public DateTime TimeStamp { get; set; }

        [CALFieldAttribute(CALField.BarStatus)]
        public BarStatus Status { get; set; }
    }
}
