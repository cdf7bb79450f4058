/*
 * Exception type with the three usual constructors, so callers can catch it apart from other
 * exceptions by its type.
 */
using System;

namespace QuadaRo.MarketData.Common.Exceptions
{
    public class InvalidVersionException : Exception
    {
        public InvalidVersionException()
            : base()
        {
        }
        public InvalidVersionException(string message)
            : base(message)
        {
        }
        public InvalidVersionException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
