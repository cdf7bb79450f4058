/*
 * Builds a SYMBOL_DATA request for one symbol's trading sessions and its exchange's offset from
 * GMT in minutes.
 */
using System;

using QuadaRo.MarketData.Common;

namespace QuadaRo.MarketData.Interop.CAL
{
    public class SessionQuery
    {
        public static string BuildQuery(string symbol)
        {
            var cql = String.Format("REQUEST {0},{1} FROM SYMBOL_DATA WHERE {2}=\"{3}\"",
                                 (int)CALField.Sessions, (int)CALField.ExchangeTimeZoneMinutesFromGMT, (int)CALField.Symbol, symbol);

            return cql;
        }
    }
}
