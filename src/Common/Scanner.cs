/*
 * Builds the text expressions used in CAL scans. ScanOperator turns comparison, arithmetic and
 * link enums into operator tokens. ScanItem holds one parenthesised operand, made from raw text, a
 * numeric field id with an optional modifier, a synthetic formula, or a fundamental field with
 * region and reporting codes. ScanGroup joins two items with an arithmetic operator into a new
 * ScanItem, so groups can nest. SymbolScanResult and SymbolScanExtendedResult carry per-symbol
 * results as string-keyed dictionaries.
 */
namespace QuadaRo.MarketData.Common
{
	using System;
	using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.Xml.Serialization;
    using QuadaRo.MarketData.Interop.CAL;

	/// <summary>
	/// CAL scanning operator enums
	/// </summary>
	public class ScanOperator
	{
		public enum CalcOp { Addition, Substraction, Multiplication, Division }
		
		public enum CmpOp { Greater,   // >
			GreaterOrEqual,            // >=
			Equal,                     // =
			Less,                      // <
			LessOrEqual,               // <=
			NotEqual,                  // <>
			TopNumber,                 // top#
			TopPercent,                // top%
			BottomNumber,              // bottom#
			BottomPercent,             // bottom%
			Minimum,                   // min
			Maximum,                   // max
			Like					   // like
		}

		/// <summary>
		/// The scan token for a link comes from the Description attribute, not the member name, so
		/// AND is written as its attribute text.
		/// </summary>
		public enum LinkOp
		{
			[Description("XAND")]
			AND, 
			[Description("OR")]
			OR
		}

		/// <summary>
		/// Returns the token shown beside each CmpOp member; a value outside the declared members,
		/// such as one cast from an out-of-range int, falls through to "?".
		/// </summary>
		public static string ToString(CmpOp Operator)
		{
			switch (Operator)
			{
				case ScanOperator.CmpOp.Greater:                      return ">";
				case ScanOperator.CmpOp.GreaterOrEqual:         return ">=";
				case ScanOperator.CmpOp.Equal:                        return "=";
				case ScanOperator.CmpOp.Less:                         return "<";
				case ScanOperator.CmpOp.LessOrEqual:            return "<=";
				case ScanOperator.CmpOp.NotEqual:                     return "<>";
				case ScanOperator.CmpOp.TopNumber:                return "top#";
				case ScanOperator.CmpOp.TopPercent:              return "top%";
				case ScanOperator.CmpOp.BottomNumber:          return "bottom#";
				case ScanOperator.CmpOp.BottomPercent:        return "bottom%";
				case ScanOperator.CmpOp.Minimum:                   return "min";
				case ScanOperator.CmpOp.Maximum:                   return "max";
				case ScanOperator.CmpOp.Like:                           return "like";
			}
			return "?";
		}

		/// <summary>
		/// An undeclared value yields "?", and ScanGroup would copy that into its expression
		/// unchanged.
		/// </summary>
		public static string ToString(CalcOp Operator)
		{
			switch(Operator)
			{
				case CalcOp.Addition:           return "+";
				case CalcOp.Substraction:   return "-";
				case CalcOp.Multiplication: return "*";
				case CalcOp.Division:             return "/";
			}
			return "?";
		}

		/// <summary>
		/// Uses Extensions.GetDescription, so editing the attribute changes the emitted token; a
		/// member without the attribute falls back to its name.
		/// </summary>
		public static string ToString(LinkOp Operator)
		{
			return Operator.GetDescription();
		}
	};

	/// <summary>
	/// Value already carries its parentheses, added by the constructors or, for synthetic fields,
	/// by the Description format. This lets ScanGroup join two values with an operator and no extra
	/// bracketing.
	/// </summary>
	public class ScanItem
	{
		public string Value { get; private set; }

		public ScanItem(string value)
		{
			// CAL Scanning "functions" need to be in ()
			this.Value = String.Format("({0})", value);
		}

		/// <summary>
		/// The enum is cast to its uint id. For example, LASTTRADE with Average and 20 gives
		/// "(^4~20)". With the default None the attributeValue is ignored, giving "(^4)".
		/// </summary>
		public ScanItem(FieldId f, FieldAttribute attribute = FieldAttribute.None, int attributeValue = 0)
		{
			this.Value = GetValue((uint)f, attribute, attributeValue);
		}

		/// <summary>
		/// The synthetic field's Description is a format string whose {0} gets a region prefix. A
		/// null region or US gives an empty prefix; any other region adds its two-letter code and a
		/// colon. So MarketCap with Germany becomes "((DE:CAC_OUTS2)*(^78))".
		/// </summary>
		public ScanItem(SyntheticField syntheticField, RegionInfo region = null)
		{
			var value = syntheticField.GetDescription();
			var prefix = String.Empty;
			if (region != null && region.TwoLetterISORegionName != "US")
			{
				prefix = region.TwoLetterISORegionName + ":";
			}
			Value = string.Format(value, prefix);
		}

		/// <summary>
		/// Builds region, term letter, c or n for consolidation, accounting letter, a colon and
		/// f.Name. Term is q for Quarterly, m for MidTerm and y otherwise; the standard is s for
		/// SEC, j for Japanese and i otherwise. For example, quarterly, consolidated and Japanese
		/// with the default region give "(JPqcj:Name)".
		/// </summary>
		public static ScanItem Create(FundamentalField f, FundamentalRecord.SettlementType term, FundamentalRecord.AccountingStandard acct_std, bool consolidated, RegionInfo region = null)
		{
			if (f.Attributes != FundamentalField.AttributesType.Results)
			{
				throw new ArgumentException("Invalid Fundamental Attributes - expected FundamentalField.AttributesType.Results");
			}

			// A null region means Japan here. Unlike the synthetic-field constructor, a US region
			// is not dropped, so it yields a "US" prefix.
			if (region == null)
			{
				region = new RegionInfo("JP");
			}

			var _term = term == FundamentalRecord.SettlementType.Quarterly ? "q" : term == FundamentalRecord.SettlementType.MidTerm ? "m" : "y";
			var _acct_standard = acct_std == FundamentalRecord.AccountingStandard.SEC ? "s" : acct_std == FundamentalRecord.AccountingStandard.Japanese ? "j" : "i";
			return new ScanItem(string.Format("{0}{1}{2}{3}:{4}", region.TwoLetterISORegionName, _term, consolidated ? "c" : "n", _acct_standard, f.Name));
		}

		/// <summary>
		/// The two enums are cast to byte, so their numeric digits, not their names, follow the
		/// region code, then a colon and f.Name.
		/// </summary>
		public static ScanItem Create(FundamentalField f, FundamentalRecord.OrderOfRights order_of_rights, FundamentalRecord.TieInClassification tie_in_classification, RegionInfo region = null)
		{
			if (f.Attributes != FundamentalField.AttributesType.CapitalTransfer)
			{
				throw new ArgumentException("Invalid Fundamental Attributes - expected FundamentalField.AttributesType.CapitalTransfer");
			}

			if (region == null)
			{
				region = new RegionInfo("JP");
			}

			return new ScanItem(string.Format("{0}{1}{2}:{3}", region.TwoLetterISORegionName,(byte)order_of_rights, (byte)tie_in_classification, f.Name));


		}

        /// <summary>
        /// Results fields use full-year, Japanese and consolidated codes; CapitalTransfer fields
        /// use H and Tie; both default a null region to JP. Other fields get a prefix only for a
        /// non-null, non-US region, for example "(GB:Name)"; otherwise they get just "(Name)".
        /// </summary>
        public static ScanItem Create(FundamentalField f, RegionInfo region = null)
        {
            switch (f.Attributes)
            {
                case FundamentalField.AttributesType.Results:
                    return Create(f, FundamentalRecord.SettlementType.FullYear, FundamentalRecord.AccountingStandard.Japanese, true, region);
                case FundamentalField.AttributesType.CapitalTransfer:
                    return Create(f, FundamentalRecord.OrderOfRights.H, FundamentalRecord.TieInClassification.Tie, region);
                default:
                    if (region != null && region.TwoLetterISORegionName != "US")
                    {
                        return new ScanItem(string.Format("{0}:{1}", region.TwoLetterISORegionName, f.Name));
                    }
                    return new ScanItem(f.Name);
            }
        }

        public enum FieldAttribute
        {
            None,
            Average,
            BarsAgo,
            DaysAgo,
            Logarithmic,
            Deviation,
            Percentile,
            Sum
        }

        /// <summary>
        /// The member values are the ids written after ^ in scan text, so renumbering a member
        /// changes every expression built from it.
        /// </summary>
        public enum FieldId : uint
        {
            NAME = 1,
            DESCRIPTION = 2,
            ASSETTYPE = 3,
            LASTTRADE = 4,
            PREVCLOSE = 5,
            BITFLAGS = 7,
            LISTED_EXCHANGE = 8,
            TRADE_EXCHANGE = 9,
            HIGH = 10,
            LOW = 11,
            OPEN = 12,
            DESCRIPTIONx = 14,
            TOTALVOL = 15,
            TRADEVOL = 16,
            BIDSIZE = 17,
            ASKSIZE = 18,
            BID_EXCHANGE = 19,
            ASK_EXCHANGE = 20,
            NUMTRADES = 26,
            TWELVEMONTHHIGH = 27,
            TWELVEMONTHLOW = 28,
            LASTTRADE_UNDERLYING = 31,
            OPEN_GAP = 32,
            OPEN_GAP_PERCENT = 33,
            CURRENCY = 34,
            MINBAR_OPEN = 35,
            MINBAR_CLOSE = 36,
            STRIKE = 37,
            OPENINTEREST = 39,
            SETTLEMENT = 40,
            ROOT_SYMBOL = 41,
            UNDERLYING_SYMBOL = 42,
            CONTRACT_SIZE = 43,
            OPTION_TYPE = 44,
            OPTION_LEAP_YEAR = 45,
            EXPIRATIONDATE = 47,
            NUMOPTIONS = 48,
            TWELVEMONTHHIGH_MONTH = 49,
            TWELVEMONTHHIGH_DAY = 50,
            TWELVEMONTHLOW_MONTH = 51,
            TWELVEMONTHLOW_DAY = 52,
            DAYS_TO_EXPIRATION = 53,
            LASTBIDARROW = 59,
            POINTVALUE = 61,
            MINMOVE = 62,
            UP_VOLUME = 64,
            DOWN_VOLUME = 65,
            UP_TICKS = 67,
            DOWN_TICKS = 68,
            BID_TIME = 70,
            ASK_TIME = 71,
            EXPIRATION_STYLE = 77,
            CLOSE = 78,
            PREV_OPENINTEREST = 79,
            PREV_TOTALVOL = 80,
            VWAP = 81,
            BID = 84,
            ASK = 85,
            COUNTRY_CODE = 94,
            CFI = 100,
            IndustryCode = 102,
            SectorName = 103,
            IndustryName = 104,
            SectionClassCode = 105,
            SectionClassName = 106,
            DailyOpenTime = 107,
            DailyHighTime = 108,
            DailyLowTime = 109,
            DailyLastTime = 110,
            MinPrice = 111,
            MaxPrice = 112,
            UnitOfTrade = 113,
            TurnOver = 114,
            BidType = 115,
            AskType = 116,
            TradeType = 117,
            ExRight = 118,
            PUT_VOLUME = 192,
            CALL_VOLUME = 193,
            PUT_CALL_VOLUME_RATIO = 194,
            PUT_OPEN_INTEREST = 195,
            CALL_OPEN_INTEREST = 196,
            IMPLIED_VOLATILITY = 197
        }

        /// <summary>
        /// Each member needs a Description with one {0} slot; without it GetDescription returns the
        /// bare name, which is used unformatted and unparenthesised.
        /// </summary>
        public enum SyntheticField
        {
            [Description("(({0}CAC_OUTS2)*(^78))")]
            MarketCap
        }

		/// <summary>
		/// Appends the modifier after "^id": ~ for Average, [n] for BarsAgo, and d, l, s or p for
		/// DaysAgo, Logarithmic, Deviation or Percentile. Sum appends the number with no separator.
		/// None or any other value emits only the id.
		/// </summary>
		static string GetValue(uint fieldValue, FieldAttribute attribute, int attributeValue)
		{
			switch (attribute)
			{
				case FieldAttribute.Average:	return string.Format("(^{0}~{1})", fieldValue, attributeValue);
				case FieldAttribute.BarsAgo:   return string.Format("(^{0}[{1}])", fieldValue, attributeValue);
				case FieldAttribute.DaysAgo:   return string.Format("(^{0}d{1})", fieldValue, attributeValue);
				case FieldAttribute.Logarithmic:  return string.Format("(^{0}l{1})", fieldValue, attributeValue);
				case FieldAttribute.Deviation:  return string.Format("(^{0}s{1})", fieldValue, attributeValue);
				case FieldAttribute.Percentile:	return string.Format("(^{0}p{1})", fieldValue, attributeValue);
				case FieldAttribute.Sum:			return string.Format("(^{0}{1})", fieldValue, attributeValue);
				default:							return string.Format("(^{0})", fieldValue);
			}
		}
	};

	/// <summary>
	/// Combine two scan items to create a new, custom scan item.
	/// Then calling Item will return the string representation of this custom item.
	/// </summary>
	public class ScanGroup
	{
		public ScanItem LeftSide;
		public ScanItem RightSide;
		public ScanOperator.CalcOp Operator;

		public ScanGroup(ScanItem lhs, ScanOperator.CalcOp op, ScanItem rhs) { LeftSide = lhs;  Operator = op; RightSide = rhs; }
		/// <summary>
		/// Concatenates the left value, operator token and right value, then wraps the result
		/// again. For example, LASTTRADE minus PREVCLOSE gives "((^4)-(^5))". The fields are
		/// public, so sides can change between calls, and the result can itself be a side of
		/// another group.
		/// </summary>
		public ScanItem Item()
		{
			var value = String.Format("{0}{1}{2}", LeftSide.Value, ScanOperator.ToString(Operator), RightSide.Value);
			return new ScanItem(value);
		}
	};

    public class SymbolScanResult
    {
        public string Symbol { get; set; }
        public Dictionary<string, object> Fields { get; set; }
    }

    public class SymbolScanExtendedResult
    {
        public string Symbol { get; set; }
        public Dictionary<string, FundamentalRecord> Fields { get; set; }
    }
}
