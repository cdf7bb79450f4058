/*
 * An exception for a failed CAL block that carries the transaction status and extended status. It
 * also has settable Query and Block properties, so a handler can inspect the request and the
 * response that failed.
 */
using System;

using static QuadaRo.MarketData.Interop.CAL.DataGroup.Types;

namespace QuadaRo.MarketData.Interop.CAL
{
    public class CALBlockException : Exception
    {
        /// <summary>
        /// The parameterless constructor leaves both statuses at their default enum values, and the
        /// message is Exception's default.
        /// </summary>
        public CALBlockException() {}

        public CALBlockException(String message, TransactionStatus status, ExtendedTransactionStatus extended_status) : base(message)
        {
            Status = status;
            ExtendedStatus = extended_status;
        }

        public CALBlockException(String message, TransactionStatus status, ExtendedTransactionStatus extended_status, Exception inner) : base(message, inner)
        {
            Status = status;
            ExtendedStatus = extended_status;
        }

        public TransactionStatus Status { get; set;  }
        public ExtendedTransactionStatus ExtendedStatus { get; set; }

        public String Query { get; set; }

        public Block Block { get; set; }
    }
}
