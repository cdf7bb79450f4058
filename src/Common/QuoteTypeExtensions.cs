/*
 * Returns a QuoteType's enum member name as its type code, or null for unnamed values.
 */
using System;
using QuadaRo.MarketData.Common.CAL;

namespace QuadaRo.MarketData.Common
{
    public static class QuoteTypeExtensions
    {
        public static string ToTypeCode(this QuoteType quoteType)
        {
            return Enum.GetName(typeof(QuoteType), quoteType);
        }
    }
}
