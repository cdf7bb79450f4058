/*
 * Copies the cells of CAL rows onto objects by matching each cell's field id to a property tagged
 * with that CALField. The matching dictionary is built by reflection once for each target type and
 * cached in a static generic class. ApplyRowToSymbol converts each value to its property's type:
 * dates are decoded from a uint in the property's date format, and override types are read from a
 * named Cell property. GetSymbolLists does a plainer copy for each row of the first table. The
 * remaining helpers index a row's cells by field and read one cell by position as bytes, text or
 * an int.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Google.Protobuf.Collections;
using QuadaRo.MarketData.Common;
using static QuadaRo.MarketData.Interop.CAL.DataGroup.Types;
using static QuadaRo.MarketData.Interop.CAL.DataGroup.Types.Block.Types.Table.Types;

namespace QuadaRo.MarketData.Interop.CAL.Extensions
{
    public static class RowExtensions
    {
        /// <summary>
        /// Sets each cell of the row on the property of T that carries its CALField;
        /// a cell that no property carries goes to BaseSymbol.SetValue.
        /// </summary>
        public static T ApplyRowToSymbol<T>(this T symbol, Row row) where T : BaseSymbol
        {
            // FieldLookup<T>.Fields is built the first time FieldLookup is used for a given T and
            // is reused for every later row of that type.
            var lookup = FieldLookup<T>.Fields;
            foreach (var cell in row.CellList)
            {
                CalFieldInfo info;
                if (!lookup.TryGetValue((CALField)cell.FieldId, out info))
                {
                    symbol.SetValue((CALField)cell.FieldId, cell.Value(null));
                    continue;
                }

                var property = info.PropertyInfo;
                // For int? this gives int, so the conversions below target the plain type; for a
                // type that is not nullable GetUnderlyingType returns null and the property type
                // is used as is.
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                object value;
                if (type == typeof(DateTime))
                {
                    value = Convert.ToUInt32(cell.Value(null)).AsCALDateTime(info.DateFormat);
                    // When the date decoding gives null, the property keeps its previous value
                    // instead of being set to null.
                    if (value == null) continue;
                }
                else if (info.Attribute.OverrideType != CalDataType.Unknown)
                {
                    // GetDescription of the override names a Cell property, such as DoubleValue;
                    // that property is read by reflection and then converted to the target type.
                    value = Convert.ChangeType(cell.GetType().GetProperty(info.Attribute.OverrideType.GetDescription()).GetValue(cell, null), type);
                }
                else
                {
                    value = cell.Value(type);
                    // Value(type) can return another type, for example a uint 5 for an int
                    // property, and ChangeType turns it into int 5; a null value is set without
                    // conversion.
                    if (value != null && !type.IsInstanceOfType(value))
                        value = Convert.ChangeType(value, type);
                }
                property.SetValue(symbol, value, null);
            }
            return symbol;
        }

        /// <summary>
        /// A SymbolList for each row of the block.
        /// </summary>
        public static IEnumerable<SymbolList> GetSymbolLists(this Block block)
        {
            // Only the first table of the block is read, and a block that IsEmpty reports as empty
            // gives an empty sequence.
            if (block.IsEmpty())
                return Enumerable.Empty<SymbolList>();

            var lookup = FieldLookup<SymbolList>.Fields;
            return block.TableList[0].RowList.Select(row =>
            {
                var list = new SymbolList();
                foreach (var cell in row.CellList)
                {
                    CalFieldInfo info;
                    if (lookup.TryGetValue((CALField)cell.FieldId, out info))
                        info.PropertyInfo.SetValue(list, cell.Value(info.PropertyInfo.PropertyType), null);
                }
                return list;
            }).ToList();
        }

        public static Dictionary<CALField, int> BuildCellIndexLookupDictionary(this Row row)
        {
            var indexes = new Dictionary<CALField, int>();
            for (int i = 0; i < row.CellList.Count; i++)
            {
                // The indexer overwrites earlier entries, so a field id that appears twice maps to
                // its last index: fields 31, 62, 31 give 31 at index 2 and 62 at index 1.
                indexes[(CALField)row.CellList[i].FieldId] = i;
            }
            return indexes;
        }

        public static byte[] GetBytesValue(this RepeatedField<Row.Types.Cell> cells, int index)
        {
            // ToByteArray returns a new array copied from the ByteString.
            return cells[index].BytesValue.ToByteArray();
        }

        public static string GetStringValue(this RepeatedField<Row.Types.Cell> cells, int index)
        {
            // Convert.ToString gives an empty string when the cell's value is null.
            return Convert.ToString(cells[index].Value());
        }

        public static int GetIntValue(this RepeatedField<Row.Types.Cell> cells, int index)
        {
            // Convert.ToInt32 gives 0 for a null value and throws OverflowException for a value
            // outside the int range.
            return Convert.ToInt32(cells[index].Value());
        }

        private static class FieldLookup<T>
        {
            public static readonly Dictionary<CALField, CalFieldInfo> Fields = typeof(T).BuildCalFieldDictionary(BindingFlags.Instance | BindingFlags.Public);
        }
    }
}
