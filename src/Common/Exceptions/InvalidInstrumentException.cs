using System;


namespace QuadaRo.MarketData.Common.Exceptions
{
    /// <summary>
    /// Thrown when a symbol could not be resolved to a <see cref="Interop.CAL.CalInstrumentHandle">CalInstrumentHandle</see>
    /// </summary>
    public class InvalidInstrumentException : System.Exception
    {

        /// <summary>
        /// Creates a new instance of InvalidInstrumentException with <paramref name="symbol"/> being the invalid symbol.
        /// </summary>
        /// <param name="symbol">Symbol that failed to resolve to a CalInstrumentHandle.</param>
        public InvalidInstrumentException(string symbol)
        {
            // Exception.Message is left at the base default here; only Symbol records the failing
            // input.
            this.Symbol = symbol;
        }

        /// <summary>
        /// Creates a new instance of InvalidInstrumentException with a specified error message and <paramref name="symbol"/>
        /// being the invlaid symbol.
        /// </summary>
        /// <param name="symbol">Symbol that failed to resolve to a CalInstrumentHandle.</param>
        /// <param name="message"><see cref="System.Exception.Message">Error message</see> about the exception.</param>
        public InvalidInstrumentException(string symbol, string message)
            : base(message)
        {
            this.Symbol = symbol;
        }

        /// <summary>
        /// Creates a new instance of InvalidInstrumentException with a specified error message and <paramref name="symbol"/>
        /// being the invlaid symbol.
        /// </summary>
        /// <param name="symbol">Symbol that failed to resolve to a CalInstrumentHandle.</param>
        /// <param name="message"><see cref="System.Exception.Message">Error message</see> about the exception.</param>
        /// <param name="inner"><see cref="System.Exception.InnerException">Inner exception</see> thrown,
        /// whose stack trace is included as part of this exception's stack trace.</param>
        public InvalidInstrumentException(string symbol, string message, System.Exception inner)
            : base(message, inner)
        {
            // Symbol is stored as given, including null or empty. Its public setter also lets
            // handlers replace it after the throw.
            this.Symbol = symbol;
        }

        /// <summary>
        /// Gets or sets the invalid symbol
        /// </summary>
        public  string Symbol { get; set; }
    }
}
