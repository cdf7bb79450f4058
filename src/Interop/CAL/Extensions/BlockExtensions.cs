/*
 * Extension methods that read feed blocks. Value turns a table cell into a CLR object. The status
 * helpers test the block's Status bit mask and ExtendedStatus to sort a block into pending,
 * history-complete, no-data, offline, non-fatal error or fatal error, and ErrorMsg turns those
 * codes into text. HasFatalError and HasNonFatalError both build on HasError, and HasError treats
 * any pending block as error-free. TakeUntilHistoryComplete and the row helpers let callers cut a
 * block stream at its history-complete block and pull rows out of the first table.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Text;
using QuadaRo.MarketData.Common;
using QuadaRo.MarketData.Interop.CAL;
namespace QuadaRo.MarketData.Interop.CAL.Extensions
{
    public static class BlockExtensions
    {
        /// <summary>
        /// Checks the cell's value kinds in a fixed order: price, double, string, float, unsigned,
        /// signed, unsigned 64-bit, then date/unset, then bytes. The first kind present wins. With
        /// no target type, price, double and float come back as decimal, unsigned as uint, unsigned
        /// 64-bit as ulong and date/unset as int. With a target type, Convert.ChangeType converts
        /// the value and throws if the conversion is not possible. String and signed values ignore
        /// the target type.
        /// </summary>
        public static object Value(this DataGroup.Types.Block.Types.Table.Types.Row.Types.Cell cell, Type targetType = null)
        {
            // Matches any enum type, since every enum's BaseType is System.Enum.
            if (targetType != null && targetType.BaseType == typeof(Enum))
            {
                // Recurses with no target so the value comes back in its natural type, then casts
                // it to the enum. A signed cell holding 2 with target BarStatus yields the
                // BarStatus member whose underlying value is 2.
                return Enum.ToObject(targetType, cell.Value(null));
            }
            if (cell.HasPriceValue)
            {
                var price = new FeedDataPrice(cell.PriceValue.Value, cell.PriceValue.PriceType).as_decimal();
                if (!(targetType == null))
                {
                    return Convert.ChangeType(price, targetType);
                }
                return price;
            }
            else
            {
                if (cell.HasDoubleValue)
                {
                    if (!(targetType == null))
                    {
                        return Convert.ChangeType(cell.DoubleValue, targetType);
                    }
                    return Convert.ToDecimal(cell.DoubleValue);
                }
                else
                {
                    if (cell.HasStringValue)
                    {
                        return cell.StringValue;
                    }
                    if (cell.HasFloatValue)
                    {
                        if (!(targetType == null))
                        {
                            return Convert.ChangeType(cell.FloatValue, targetType);
                        }
                        return Convert.ToDecimal(cell.FloatValue);
                    }
                    else
                    {
                        if (cell.HasUnsignedValue)
                        {
                            if (!(targetType == null))
                            {
                                return Convert.ChangeType(cell.UnsignedValue, targetType);
                            }
                            return Convert.ToUInt32(cell.UnsignedValue);
                        }
                        else
                        {
                            if (cell.HasSignedValue)
                            {
                                return cell.SignedValue;
                            }
                            if (cell.HasUnsigned64Value)
                            {
                                if (!(targetType == null))
                                {
                                    return Convert.ChangeType(cell.Unsigned64Value, targetType);
                                }
                                return Convert.ToUInt64(cell.Unsigned64Value);
                            }
                            else
                            {
                                // Reached only when none of the Has* flags above is set. The value
                                // is then read from UnsignedValue.
                                if (cell.FieldType == FieldType.DATE || cell.FieldType == FieldType.UNSET)
                                {
                                    if (!(targetType == null))
                                    {
                                        return Convert.ChangeType(cell.UnsignedValue, targetType);
                                    }
                                    return Convert.ToInt32(cell.UnsignedValue);
                                }
                                else
                                {
                                    if (cell.HasBytesValue)
                                    {
                                        FieldType fieldType = cell.FieldType;
                                        // Byte cells are returned raw for STREAM and decoded as
                                        // text for WSTRING. Byte cells of any other type fall
                                        // through to null.
                                        if (fieldType == FieldType.STREAM)
                                        {
                                            return cell.BytesValue.ToByteArray();
                                        }
                                        if (fieldType == FieldType.WSTRING)
                                        {
                                            return TrimUnicode(cell);
                                        }
                                    }
                                    // A cell with no recognised value kind, or with bytes of
                                    // another field type, produces null.
                                    return null;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps DisplayType to a number of price decimals: 0 gives 3, and 1 through 6 give 0
        /// through 5. For example, DisplayType 4 gives 3. DisplayType 23 gives 6, and any other
        /// value falls back to 2.
        /// </summary>
        public static int PriceDecimals(this FullQuote fullquote)
        {
            uint displayType = fullquote.DisplayType;
            switch (displayType)
            {
                case 0U:
                    return 3;
                case 1U:
                    return 0;
                case 2U:
                    return 1;
                case 3U:
                    return 2;
                case 4U:
                    return 3;
                case 5U:
                    return 4;
                case 6U:
                    return 5;
                default:
                    switch (displayType)
                    {
                        case 23U:
                            return 6;
                    }
                    return 2;
            }
        }

        /// <summary>
        /// Decodes the bytes as UTF-16 little-endian. When a NUL character is present, the text is
        /// cut at the first one and trailing spaces are trimmed, so "AB  \0xy" becomes "AB". Text
        /// without a NUL is returned untouched, trailing spaces included.
        /// </summary>
        public static string TrimUnicode(DataGroup.Types.Block.Types.Table.Types.Row.Types.Cell cell)
        {
            string text = cell.BytesValue.ToString(Encoding.Unicode);
            if (text.IndexOf('\0') != -1)
            {
                return text.Substring(0, text.IndexOf('\0')).TrimEnd(new char[]
                {
                    ' '
                });
            }
            return text;
        }

        /// <summary>
        /// Looks only at the first table and its first row. A block with no tables, a first table
        /// with no rows, or a first row with no cells counts as empty, whatever later tables hold.
        /// </summary>
        public static bool IsEmpty(this DataGroup.Types.Block block)
        {
            if (block.TableCount != 0)
            {
                DataGroup.Types.Block.Types.Table table = block.TableList[0];
                return table.RowCount == 0 || table.RowList[0].CellCount == 0;
            }
            return true;
        }

        /// <summary>
        /// True when any bit of this mask is set in Status.
        /// </summary>
        public static bool Pending(this DataGroup.Types.Block block)
        {
            return (block.Status & 4195648UL) != 0UL;
        }

        /// <summary>
        /// A pending block never counts as complete, even when bits of the completion mask are also
        /// set.
        /// </summary>
        public static bool HistoryComplete(this DataGroup.Types.Block block)
        {
            return !block.Pending() && (block.Status & 2107936UL) > 0UL;
        }

        /// <summary>
        /// Publish shares one subscription to the source between both branches. TakeWhile passes
        /// the blocks before the first complete one and then stops without emitting it. The other
        /// branch emits just that complete block. Because the Take branch is merged first, it sees
        /// the complete block first. Merge finishes once both branches finish, so the output ends
        /// with the history-complete block. If no such block arrives, the output ends when the
        /// source does.
        /// </summary>
        public static IObservable<DataGroup.Types.Block> TakeUntilHistoryComplete(this IObservable<DataGroup.Types.Block> blockStream)
        {
            return blockStream.Publish(delegate(IObservable<DataGroup.Types.Block> p)
            {
                IObservable<DataGroup.Types.Block> historyCompleteBlock = Observable.Take<DataGroup.Types.Block>(Observable.Where<DataGroup.Types.Block>(p, (DataGroup.Types.Block b) => b.HistoryComplete()), 1);
                return Observable.Merge<DataGroup.Types.Block>(historyCompleteBlock, Observable.TakeWhile<DataGroup.Types.Block>(p, (DataGroup.Types.Block b) => !b.HistoryComplete()));
            });
        }

        /// <summary>
        /// Unlike HasError, this ignores the pending state.
        /// </summary>
        public static bool HasNoData(this DataGroup.Types.Block block)
        {
            return (block.Status & (ulong)TransactionStatus.NoData) > 0UL || block.ExtendedStatus == ExtendedTransactionStatus.EX_NO_DATA_AVAILABLE;
        }

        /// <summary>
        /// Pending blocks are never errors. Otherwise the EX_TERROR or Error flag counts, as does
        /// any extended status other than 0 and EX_WARNING.
        /// </summary>
        public static bool HasError(this DataGroup.Types.Block block)
        {
            return !block.Pending() && ((block.Status & (ulong)TransactionStatus.EX_TERROR) != 0UL || (block.Status & (ulong)TransactionStatus.Error) != 0UL || (block.ExtendedStatus != 0 && block.ExtendedStatus != ExtendedTransactionStatus.EX_WARNING));
        }

        /// <summary>
        /// An error is fatal exactly when it is not in the non-fatal set below.
        /// </summary>
        public static bool HasFatalError(this DataGroup.Types.Block block)
        {
            return block.HasError() && !block.HasNonFatalError();
        }

        /// <summary>
        /// Invalid symbol, not entitled, no CCA data, invalid query and no-data errors count as
        /// non-fatal. They still require HasError to be true first.
        /// </summary>
        public static bool HasNonFatalError(this DataGroup.Types.Block block)
        {
            return block.HasError() && (block.ExtendedStatus == ExtendedTransactionStatus.EX_INVALID_SYMBOL || block.ExtendedStatus == ExtendedTransactionStatus.EX_NOT_ENTITLED || block.ExtendedStatus == ExtendedTransactionStatus.EX_NO_CCA_DATA || block.ExtendedStatus == ExtendedTransactionStatus.EX_INVALID_QUERY || block.HasNoData());
        }

        /// <summary>
        /// Checks only the flag. HasOfflineNotification adds the not-pending condition.
        /// </summary>
        public static bool HasDataFeedNotConnected(this DataGroup.Types.Block block)
        {
            return (block.Status & (ulong)TransactionStatus.DataFeedNotConnected) != 0UL;
        }

        public static bool HasOfflineNotification(this DataGroup.Types.Block block)
        {
            return !block.Pending() && (block.Status & (ulong)TransactionStatus.DataFeedNotConnected) != 0UL;
        }

        /// <summary>
        /// Starts from the name text of Status as a TransactionStatus. When all EXTENDED_STATUS_MSG
        /// bits are set, the ", EXTENDED_STATUS_MSG" piece is dropped and the ExtendedStatus name
        /// is appended after a comma instead.
        /// </summary>
        public static string ErrorMsg(this DataGroup.Types.Block block)
        {
            string text = "";
            text += ((TransactionStatus)block.Status).ToString();
            if ((block.Status & (ulong)TransactionStatus.EXTENDED_STATUS_MSG) == (ulong)TransactionStatus.EXTENDED_STATUS_MSG)
            {
                text = text.Replace(", " + TransactionStatus.EXTENDED_STATUS_MSG.ToString(), "");
                text = text + ", " + block.ExtendedStatus.ToString();
            }
            return text;
        }

        /// <summary>
        /// A block with no tables gives BarStatus.Empty. Otherwise the method reads the first row
        /// of the first table. Single throws unless exactly one cell has the BarStatus field id,
        /// and indexing throws if the table has no rows. Value then casts the cell through its enum
        /// branch.
        /// </summary>
        internal static BarStatus ExtractBarStatus(this DataGroup.Types.Block block)
        {
            if (block.TableCount == 0)
            {
                return BarStatus.Empty;
            }
            return (BarStatus)block.TableList[0].RowList[0].CellList.Single((DataGroup.Types.Block.Types.Table.Types.Row.Types.Cell c) => c.FieldId == (uint)CALField.BarStatus).Value(typeof(BarStatus));
        }

        /// <summary>
        /// Returns the first row of the first table, or null when there is no table or no row. Any
        /// further rows are ignored.
        /// </summary>
        public static DataGroup.Types.Block.Types.Table.Types.Row SingleRowOrDefault(this DataGroup.Types.Block block)
        {
            DataGroup.Types.Block.Types.Table.Types.Row result = null;
            if (block.TableList.Count > 0)
            {
                DataGroup.Types.Block.Types.Table table = block.TableList[0];
                if (table != null && table.RowList != null && table.RowList.Count > 0)
                {
                    result = table.RowList[0];
                }
            }
            return result;
        }
    }
}
