/*
 * Exception raised by the CAL interop layer, either wrapping a COM failure or another error.
 * IsFatal marks errors that CALErrors classified as fatal.
 */
using System;

namespace QuadaRo.MarketData.Interop.CAL
{
    [Serializable]
    public class CALInteropException : Exception
    {
        public CALInteropException() { }
        public CALInteropException(string message) : base(message) { }
        public CALInteropException(string message, Exception inner) : base(message, inner) { }
        protected CALInteropException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }

        public bool IsFatal { get; set; }
    }
}
