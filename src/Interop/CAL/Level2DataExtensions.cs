/*
 * Fills LevelIIData objects from block rows by reflection. A lazily built lookup, shared across
 * all callers, maps each CALField to a LevelIIData property. GetLevel2Data builds one new object
 * per row of the first table, and ApplyRow copies each known cell into the matching property.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using QuadaRo.MarketData.Interop.CAL.Extensions;
namespace QuadaRo.MarketData.Interop.CAL
{
    internal static class Level2DataExtensions
    {
        /// <summary>
        /// Cells whose field id has no mapped property are skipped. Values are read with no target
        /// type, so a cell's natural conversion must already match the property type, because
        /// PropertyInfo.SetValue does not convert.
        /// </summary>
        public static T ApplyRow<T>(this T level2Data, DataGroup.Types.Block.Types.Table.Types.Row row)
        {
            foreach (DataGroup.Types.Block.Types.Table.Types.Row.Types.Cell cell in row.CellList)
            {
                CalFieldInfo calFieldInfo;
                if (Level2DataExtensions._level2DataFieldLookup.Value.TryGetValue((CALField)cell.FieldId, out calFieldInfo))
                {
                    calFieldInfo.PropertyInfo.SetValue(level2Data, cell.Value(null), null);
                }
            }
            return level2Data;
        }

        /// <summary>
        /// An empty block gives an empty array. Otherwise the result is a parallel query over the
        /// first table's rows that runs on enumeration. AsOrdered keeps the output in row order.
        /// </summary>
        public static IEnumerable<T> GetLevel2Data<T>(this DataGroup.Types.Block block) where T : LevelIIData, new()
        {
            if (block.IsEmpty())
            {
                return new T[0];
            }
            return from row in block.TableList[0].RowList.AsParallel().AsOrdered()
                   select new T().ApplyRow(row);
        }

        /// <summary>
        /// Built from typeof(LevelIIData) rather than from T, so properties declared only on a
        /// subclass are never set. The true flag makes the Lazy thread-safe, so the dictionary is
        /// built once on first use.
        /// </summary>
        private static readonly Lazy<ConcurrentDictionary<CALField, CalFieldInfo>> _level2DataFieldLookup = new Lazy<ConcurrentDictionary<CALField, CalFieldInfo>>(
            () => new ConcurrentDictionary<CALField, CalFieldInfo>(CALFieldExtensions.BuildCalFieldDictionary(typeof(LevelIIData), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.FlattenHierarchy)),
            true);
    }
}
