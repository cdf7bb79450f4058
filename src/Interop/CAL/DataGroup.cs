/*
 * Adds hand-written members to the partial protobuf message classes of a CAL data group, which
 * nests blocks, tables, rows and cells. The Count properties read the lengths of the repeated
 * lists. ExtendedStatus and FieldType cast to and from the uint numbers that the messages store,
 * so a number that no enum member names still passes through unchanged. The enums below the class
 * name those numbers.
 */
using System;

namespace QuadaRo.MarketData.Interop.CAL
{
    /// <summary>
    /// The members callers use on the CAL messages that the generated code names otherwise.
    /// </summary>
    public sealed partial class DataGroup
    {
        public static DataGroup ParseFrom(byte[] data)
        {
            // Parser is the message's static protobuf parser; malformed bytes make it throw
            // InvalidProtocolBufferException.
            return Parser.ParseFrom(data);
        }

        public static partial class Types
        {
            public sealed partial class Block
            {
                public int TableCount { get { return TableList.Count; } }

                public ExtendedTransactionStatus ExtendedStatus
                {
                    get { return (ExtendedTransactionStatus)ExtendedStatusNumber; }
                    set { ExtendedStatusNumber = (uint)value; }
                }

                public static partial class Types
                {
                    public sealed partial class Table
                    {
                        public int RowCount { get { return RowList.Count; } }

                        public static partial class Types
                        {
                            public sealed partial class Row
                            {
                                public int CellCount { get { return CellList.Count; } }

                                public static partial class Types
                                {
                                    public sealed partial class Cell
                                    {
                                        /// <summary>
                                        /// A protobuf message-typed field reads null when it is
                                        /// unset, so this tells a cell that carries a price from
                                        /// one that carries another value.
                                        /// </summary>
                                        public bool HasPriceValue { get { return PriceValue != null; } }

                                        public global::QuadaRo.MarketData.Interop.CAL.FieldType FieldType
                                        {
                                            get { return (global::QuadaRo.MarketData.Interop.CAL.FieldType)FieldTypeNumber; }
                                            set { FieldTypeNumber = (uint)value; }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Status bits of a block; the masks in BlockExtensions test them.
    /// </summary>
    [Flags]
    public enum TransactionStatus : uint
    {
        Done = 0,
        Error = 0x1,
        EX_TERROR = 0x2,
        History = 0x20,
        Pending = 0x40,
        Old = 0x200,
        DataFeedNotConnected = 0x20000,
        NoData = 0x40000,
        EXTENDED_STATUS_MSG = 0x80000000
    }

    /// <summary>
    /// Numbered 0 to 7 in declaration order; these are the numbers that ExtendedStatusNumber holds,
    /// so inserting a member renumbers every member after it.
    /// </summary>
    public enum ExtendedTransactionStatus : uint
    {
        EX_NONE = 0,
        EX_WARNING,
        EX_PENDING,
        EX_INVALID_SYMBOL,
        EX_NOT_ENTITLED,
        EX_NO_CCA_DATA,
        EX_INVALID_QUERY,
        EX_NO_DATA_AVAILABLE
    }

    /// <summary>
    /// UNSET is 0, DATE 1, STREAM 2 and WSTRING 3, in declaration order, and FieldTypeNumber holds
    /// these numbers.
    /// </summary>
    public enum FieldType : uint
    {
        UNSET = 0,
        DATE,
        STREAM,
        WSTRING
    }
}
