/*
 * Keeps a symbol's CAL fields in a dictionary keyed by CALField instead of typed properties;
 * SetValue overwrites any earlier value for the same field, converting ExRight to char and
 * adjusting it first.
 */
using System;
using System.Collections.Generic;
using QuadaRo.MarketData.Interop.CAL;

namespace QuadaRo.MarketData.Common
{
	public class SymbolDyn : BaseSymbol
	{
		public Dictionary<CALField, object> Fields = new Dictionary<CALField, object>();

		public override void SetValue(CALField id, object value)
		{
			switch(id)
			{
				case CALField.ExRight:
					Fields[id] = BaseQuote.AdjustExRightsTseForSometaro(Convert.ToChar(value));
					break;
				default:
					Fields[id] = value;
					break;
			}
		}
	}
}
