/*
 * Holds the static reference data of one instrument as settable properties. Each property is
 * tagged with a CALField, so reflection over the type, as BuildCalFieldDictionary does, can key
 * each property by its field. Most members are plain auto-properties. Only two have logic:
 * IsPreferredExchange reads one bit out of UMDSBitFlags, and ExRight's setter passes every value
 * through BaseQuote.AdjustExRightsTseForSometaro before storing it.
 */
using System;

namespace QuadaRo.MarketData.Common
{
	public class Symbol : BaseSymbol
	{
		/// <summary>
		/// Backing store for ExRight; it is only written by that property's setter, so it holds the
		/// adjusted value, not the raw one assigned.
		/// </summary>
		private char _exRight;

		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.ClientLocaleId)]
		public LocaleIdentifier ClientLocaleId { get; set; }
		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.DescriptionEx)]
		public string DescriptionEx { get; set; }
		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.Description)]
		public string Description { get; set; }
		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.ExchangeListed)]
		public string Exchange { get; set; }
		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.UMDSEntitleExchange)]
		public UInt16 ExchangeID { get; set; }
		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.Category)]
		public Int32 Category { get; set; }
		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.CountryCode)]
		public string Country { get; set; }
		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.SymbolRoot)]
		public string Root { get; set; }
		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.OptionType)]
		public Int32 OptionType { get; set; }
		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.FutureType)]
		public Int32 FutureType { get; set; }
		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.ExpirationDate)]
		public DateTime ExpirationDate { get; set; }
		/// <summary>
		/// OverrideType marks the strike as float-typed CAL data although the property is decimal;
		/// PointValue and MinMove carry the same override.
		/// </summary>
		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.Strike, OverrideType=Interop.CAL.CalDataType.FloatValue)]
		public decimal StrikePrice { get; set; }
		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.CurrencyCode)]
		public Int32 Currency { get; set; }
		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.PointValue, OverrideType = Interop.CAL.CalDataType.FloatValue)]
		public decimal PointValue { get; set; }
		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.MinMove, OverrideType = Interop.CAL.CalDataType.FloatValue)]
		public decimal MinMove { get; set; }
		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.BaseCode)]
		public UInt32 BaseCode { get; set; }
		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.MinutesDelayed)]
		public Int32 MinutesDelayed { get; set; }
		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.Sessions)]
		public string Sessions { get; set; }
		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.DailyLimit)]
		public UInt32 DailyLimit { get; set; }
		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.ExchangeTimeZoneMinutesFromGMT)]
		public Int32 ExchangeTimeZoneMinutesFromGMT { get; set; }
		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.LocalTimeZoneMinutesFromGMT)]
		public Int32 LocalTimeZoneMinutesFromGMT { get; set; }
		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.LocaleId)]
		public UInt32 LocaleId { get; set; }
		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.Deliverable)]
		public string Deliverable { get; set; }
		/// <summary>
		/// ExpirationDate leaves DateFormat at the attribute default; this one sets WowLegacyDate,
		/// which CalFieldInfo exposes through its DateFormat property.
		/// </summary>
		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.LastTradingDate, DateFormat=Interop.CAL.CALDateTimeFormat.WowLegacyDate)]
		public DateTime LastTradingDate { get; set; }
		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.ExpirationStyle)]
		public ExpirationStyle ExpirationStyle { get; set; }
		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.ExpirationType)]
		public Int32 ExpirationType { get; set; }
		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.UnderlyingName)]
		public string UnderlyingName { get; set; }
		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.UMDSBitFlags)]
		public Int32 UMDSBitFlags { get; set; }

        /// <summary>
        /// Derived rather than mapped: it has no CALField attribute and no setter, so it changes
        /// only when UMDSBitFlags does. Only bit 0x200 counts: flags 0x201 give 0x201 &amp; 0x200 =
        /// 0x200, so true; flags 0x1FF give 0, so false.
        /// </summary>
        public bool IsPreferredExchange
        {
            get { return (UMDSBitFlags & 0x200) == 0x200; }
        }
        [Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.UMDSDisplayType)]
		public Int32 zDisplayType { get; set; }
		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.IndustryCode)]
		public string IndustryCode { get; set; }
		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.SectorName)]
		public string SectorName { get; set; }

		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.IndustryName)]
		public string IndustryName { get; set; }
		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.SectionClassCode)]
		public string SectionClassCode { get; set; }
		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.SectionClassName)]
		public string SectionClassName { get; set; }
		/// <summary>
		/// Every assignment is run through BaseQuote.AdjustExRightsTseForSometaro, so reading
		/// ExRight back can give a different char from the one assigned; SymbolDyn applies the same
		/// adjustment to its ExRight entry.
		/// </summary>
		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.ExRight)]
		public char ExRight
		{
			get { return _exRight; }
			set { _exRight = BaseQuote.AdjustExRightsTseForSometaro(value); }
		}

		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.Abbreviation)]
		public string Abbreviation { get; set; }
		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.ShortDescription)]
		public string ShortDescription { get; set; }
		[Interop.CAL.CALFieldAttribute(Interop.CAL.CALField.Alias)]
		public string Alias { get; set; }
	}
}
