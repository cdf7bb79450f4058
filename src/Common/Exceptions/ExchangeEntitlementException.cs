/*
 * Exception that carries the numeric id of the exchange involved alongside the message and any
 * inner exception.
 */
using System;

namespace QuadaRo.MarketData.Common.Exceptions
{
    public class ExchangeEntitlementException : Exception
    {
        /// <summary>
        /// Leaves ExchangeId at 0.
        /// </summary>
        public ExchangeEntitlementException()
            : base()
        {
        }
        public ExchangeEntitlementException(string message, uint exchangeId)
            : base(message)
        {
            ExchangeId = exchangeId;
        }
        public ExchangeEntitlementException(string message, uint exchangeId, Exception inner)
            : base(message, inner)
        {
            ExchangeId = exchangeId;
        }
        /// <summary>
        /// Settable after construction, so a handler can still read or change it.
        /// </summary>
        public uint ExchangeId { get; set; }
    }
}
