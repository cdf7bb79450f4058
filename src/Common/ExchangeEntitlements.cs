/*
 * Parses a '+'-separated string of comma-separated triples to find the level-one data access
 * granted for one exchange.
 */
using System;
using System.Linq;

namespace QuadaRo.MarketData.Common
{
	public class ExchangeEntitlements
	{
		public string EntitlementString { get; private set; } 

		public ExchangeEntitlements(string entitlementString)
		{
			EntitlementString = entitlementString;
		}

		public Level1DataAccess GetExchangeDataAccessLevel(uint exchangeId)
		{
			if (string.IsNullOrEmpty(EntitlementString))
			{
				return Level1DataAccess.None;
			}

			// Only entries with exactly three fields count, and the first whose first field equals
			// exchangeId wins: "7,2,0+9,1,0" with id 9 gives (Level1DataAccess)1. No match gives
			// the enum's zero value.
			return
				EntitlementString.Split(new[] {'+'}).Where(e => e != "").Select(
					e => new {e, data = e.Split(new[] {','})}).Where(a => a.data.Length == 3).Select(
						a =>
						new
							{
								ExchangeId = int.Parse(string.IsNullOrEmpty(a.data[0]) ? "-1" : a.data[0]),
								Level1DataAccess = (Level1DataAccess) int.Parse(string.IsNullOrEmpty(a.data[1]) ? "0" : a.data[1]),
								DataAccessLevel2 = int.Parse(string.IsNullOrEmpty(a.data[2]) ? "0" : a.data[2])
							}).Where(e => e.ExchangeId == exchangeId).Select(e => e.Level1DataAccess).FirstOrDefault();
		}
	}
}
