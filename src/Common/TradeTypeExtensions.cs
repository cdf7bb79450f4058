/*
 * Turns a TradeType into its enum member name, or null if undefined.
 */
using System;

namespace QuadaRo.MarketData.Common
{
	public static class TradeTypeExtensions
	{
		public static string ToTypeCode(this CAL.TradeType tradeType)
		{
			return Enum.GetName(typeof(CAL.TradeType), tradeType);
		}
	}
}
