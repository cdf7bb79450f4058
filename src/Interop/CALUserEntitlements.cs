/*
 * Fetches the user's entitlements from CAL and maps them into Entitlements objects.
 * GetEntitlements sends the entitlement REQUEST through ICalConnection, blocks for the first
 * response block and hands it to GetEntitlementsFromBlock. That method throws on an error block
 * and returns an empty list for an empty block. Otherwise it reads each row of the first table
 * cell by cell, by field id. A row is kept unless a present app id or entitlement id is not a
 * defined enum value, or its value fails to parse.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Text;
using QuadaRo.MarketData.Common;
using QuadaRo.MarketData.Common.Exceptions;
using QuadaRo.MarketData.Interop.CAL;
using QuadaRo.MarketData.Interop.CAL.Extensions;
using CALBlock = QuadaRo.MarketData.Interop.CAL.DataGroup.Types.Block;

namespace QuadaRo.MarketData.Interop
{
    public class CALUserEntitlements : IUserEntitlements
    {
        private ICalConnection Connection;

        public CALUserEntitlements(ICalConnection connection)
        {
            Connection = connection;
        }

        /// <summary>
        /// First() blocks the calling thread until a block arrives and throws
        /// InvalidOperationException if the sequence completes empty; rows in any later blocks are
        /// not read.
        /// </summary>
        public IList<Entitlements> GetEntitlements()
        {
            var entitlementResponse =
                Connection
                    .StartTransaction(EntitlementQuery.BuildQuery())
                    .First();

            return GetEntitlementsFromBlock(entitlementResponse);
        }


        private IList<Entitlements> GetEntitlementsFromBlock(CALBlock block)
        {
            // An error block is reported as InvalidInstrumentException carrying the block's error
            // text.
            if (block.HasError())
            {
                throw new InvalidInstrumentException(block.ErrorMsg());
            }

            IList<Entitlements> list = new List<Entitlements>();
            if (!block.IsEmpty())
            {
                // Only the first table of the block is read.
                foreach (CALBlock.Types.Table.Types.Row row in block.TableList[0].RowList)
                {
                    var ent = new Entitlements();
                    // validRow starts true and can only become false. A row missing its app id or
                    // entitlement id cell is still kept, since those checks never run.
                    bool validRow = true;
                    var cellCount = row.CellList.Count;
                    for (int i = 0; i < cellCount; i++)
                    {
                        CALBlock.Types.Table.Types.Row.Types.Cell cell = row.CellList[i];
                        CALField f = (CALField)cell.FieldId;
                        switch (f)
                        {
                            case CALField.EntitlementAppName:
                                {
                                    ent.AppName = cell.StringValue;
                                    break;
                                }
                            case CALField.EntitlementAppId:
                                {
                                    ent.AppId = cell.UnsignedValue;
                                    // The uint is cast to int before the Enum.IsDefined check, so
                                    // an id above int.MaxValue becomes negative and fails. An app
                                    // id of 3 is kept only if some enum member has the value 3.
                                    validRow = validRow && Entitlements.EntitlementAppIdentifier.IsDefined(typeof(Entitlements.EntitlementAppIdentifier), (int)ent.AppId);
                                    break;
                                }
                            case CALField.EntitlementName:
                                {
                                    ent.Name = cell.StringValue;
                                    break;
                                }
                            case CALField.EntitlementId:
                                {
                                    ent.Id = cell.UnsignedValue;
                                    validRow = validRow && Entitlements.EntitlementIdentifier.IsDefined(typeof(Entitlements.EntitlementIdentifier), (int)ent.Id);
                                    break;
                                }
                            // The value is parsed only if the row is still valid, which depends on
                            // the id cells coming earlier in the row. The type comes from the next
                            // cell, i + 1, so EntitlementValueType must directly follow
                            // EntitlementValue; the handlers below catch only parse errors.
                            case CALField.EntitlementValue:
                                {
                                    try
                                    {
                                        if (validRow)
                                        {
                                            // A value type other than Numeric or String matches no
                                            // case, so both Value and ValueStr stay unset while
                                            // the row stays valid.
                                            switch ((Entitlements.EntitlementValueTypes)row.CellList[i + 1].SignedValue)
                                            {
                                                case Entitlements.EntitlementValueTypes.Numeric:
                                                    {
                                                        if (cell.HasBytesValue)
                                                        {
                                                            // Byte values are decoded as UTF-16 and trailing NUL
                                                            // characters are trimmed before a base-10 parse, so
                                                            // the text "42" followed by NULs gives 42.
                                                            ent.Value = System.Convert.ToInt32(cell.BytesValue.ToString(Encoding.Unicode).TrimEnd(new[] { '\0' }), 10);
                                                        }
                                                        else
                                                        {
                                                            ent.Value = System.Convert.ToInt32(cell.StringValue, 10);
                                                        }
                                                        break;
                                                    }
                                                case Entitlements.EntitlementValueTypes.String:
                                                    {
                                                        if (cell.HasBytesValue)
                                                        {
                                                            ent.ValueStr = cell.BytesValue.ToString(Encoding.Unicode).TrimEnd(new[] { '\0' });
                                                        }
                                                        else
                                                        {
                                                            ent.ValueStr = cell.StringValue;
                                                        }
                                                        break;
                                                    }
                                            }
                                        }
                                        break;
                                    }
                                    catch (System.OverflowException)
                                    {
                                        validRow = false;
                                        break;
                                    }
                                    catch (System.FormatException)
                                    {
                                        validRow = false;
                                        break;
                                    }
                                }
                            case CALField.EntitlementValueType:
                                {
                                    // Stored for the caller; the value parse above reads the type
                                    // from the row instead of this field.
                                    ent.ValueType = (Entitlements.EntitlementValueTypes)cell.SignedValue;
                                    break;
                                }
                        }
                    }
                    if (validRow)
                    {
                        list.Add(ent);
                    }
                }
            }
            return list;
        }
    }
}
