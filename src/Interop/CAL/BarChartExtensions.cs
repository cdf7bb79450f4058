/*
 * Fills chart bar objects from CAL table rows by matching each cell's numeric field id to a bar
 * property. The property lookups are built once, by reflection, when the class is first used.
 * GetBars runs ApplyRow once per row of a block's first table, each time on a new bar. ApplyRow
 * treats the two timestamp fields separately: it stores both parts, then merges them into one UTC
 * TimeStamp after all the row's cells are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using static QuadaRo.MarketData.Interop.CAL.DataGroup.Types;
using QuadaRo.MarketData.Common;
using QuadaRo.MarketData.Interop.CAL.Extensions;

namespace QuadaRo.MarketData.Interop.CAL
{
    static class BarChartExtensions
    {
        /// <summary>
        /// Each map goes from a CAL field id to the bar property that receives it. They are built
        /// only in the static constructor and are only read after that, so the parallel row mapping
        /// in GetBars only performs lookups on them.
        /// </summary>
        private static readonly Dictionary<int, PropertyInfo> barFieldLookup;
        private static readonly Dictionary<int, PropertyInfo> tickBarFieldLookup;
        private static readonly Dictionary<int, PropertyInfo> priceBarFieldLookup;

        static BarChartExtensions()
        {
            // PriceBar ids go in first, and then ConversionBar and UnderlyingBar ids are merged in
            // by indexer assignment. An id defined on more than one of these types therefore maps
            // to the last type's property instead of throwing.
            priceBarFieldLookup = Utilities.BuildFieldLookupDictionary<PriceBar>();

            var subBarFields = Utilities.BuildFieldLookupDictionary<ConversionBar>();
            foreach (var kvp in subBarFields)
            {
                priceBarFieldLookup[kvp.Key] = kvp.Value;
            }
            subBarFields = Utilities.BuildFieldLookupDictionary<UnderlyingBar>();
            foreach (var kvp in subBarFields)
            {
                priceBarFieldLookup[kvp.Key] = kvp.Value;
            }

            barFieldLookup = Utilities.BuildFieldLookupDictionary<IntradayBar>();
            tickBarFieldLookup = Utilities.BuildFieldLookupDictionary<TickBar>();
        }

        public static T ApplyRow<T>(this T bar, DataGroup.Types.Block.Types.Table.Types.Row row, bool invalidRowReturnsDefaultBar = false) where T  : Bar
        {
            try
            {
                // Both parts start at zero, so a row with no timestamp cells gets the base date
                // 1899-12-30 itself as its timestamp.
                uint days=0, secs = 0;
                foreach (var cell in row.CellList)
                {
                    // special case - timestamps need to be merged into one value, and then converted to UTC
                    uint fieldId = cell.FieldId;
                    switch (fieldId)
                    {
                        case (uint)CALField.ChartTimeStampDays:
                            days = cell.UnsignedValue;
                            break;
                        case (uint)CALField.ChartTimeStampSeconds:
                            secs = cell.UnsignedValue;
                            break;
                        default:
                            PropertyInfo propertyInfo = null;
                            // Types are compared exactly. Only TickBar and IntradayBar get their
                            // own maps, and every other Bar type, including subclasses of those
                            // two, uses the merged price-bar map. A field id missing from the
                            // chosen map is skipped without error.
                            if (typeof (T).Equals(typeof(TickBar)))
                            {
                                if (tickBarFieldLookup.TryGetValue((int)cell.FieldId, out propertyInfo))
                                {
                                    propertyInfo.SetValue(bar, cell.Value(propertyInfo.PropertyType), null);
                                }
                            }
                            else if (typeof(T).Equals(typeof(IntradayBar)))
                            {
                                if (barFieldLookup.TryGetValue((int)cell.FieldId, out propertyInfo))
                                {
                                    propertyInfo.SetValue(bar, cell.Value(propertyInfo.PropertyType), null);
                                }
                            }
                            else if (priceBarFieldLookup.TryGetValue((int)cell.FieldId, out propertyInfo))
                            {
                                propertyInfo.SetValue(bar, cell.Value(propertyInfo.PropertyType), null);
                            }
                            break;
                    }
                }

                // combine days and seconds to a UTC datetime.
                var days0 = new DateTime(1899, 12, 30);
                // Days count from 1899-12-30 and seconds count from midnight of that day, so days
                // 2 and secs 3600 give 1900-01-01 01:00. The DateTime kind is Unspecified, so
                // ToUniversalTime treats the value as the machine's local time.
                var daysDt = days0.AddDays(days);
                var dt = daysDt.AddSeconds(secs);
                bar.TimeStamp = dt.ToUniversalTime();
            }
            catch (Exception)
            {
                // With the flag set, a failing row does not stop processing. The bar keeps
                // whatever properties were set before the failure and is marked Unknown. Without
                // the flag, the original exception is rethrown unchanged.
                if (invalidRowReturnsDefaultBar)
                {
                    bar.Status = BarStatus.Unknown;
                    return bar;
                }
                throw;
            }
            return bar;
        }

        public static IEnumerable<T> GetBars<T>(this DataGroup.Types.Block block, bool continueOnInvalidBar = false) where T : Bar, new()
        {
            // Only the first table's rows are used. The query is deferred and processes rows in
            // parallel, and AsOrdered keeps the results in row order. Each row fills a new T, and
            // any exception from ApplyRow appears when the sequence is enumerated.
            var bars = block.TableList[0].RowList.AsParallel().AsOrdered().Select((row) => new T().ApplyRow(row, continueOnInvalidBar));
            return bars;
        }
    }
}
