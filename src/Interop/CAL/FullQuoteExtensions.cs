/*
 * Turns quote blocks into quote objects or into name-to-value dictionaries, and adds calculated
 * fields to a stream of quote dictionaries. A static map, built by reflection from the CALField
 * attributes on FullQuote and DynamicQuote, links each field id to a property. The object path
 * sets that property directly or through SetValue. The dictionary path keys each value by the
 * property's name. WithCalculatedQuoteFields then keeps state for each subscription, applies the
 * private Apply helpers to each dictionary, and forwards it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reactive.Linq;
using static QuadaRo.MarketData.Interop.CAL.DataGroup.Types;
using Google.Protobuf;
using QuadaRo.MarketData.Common;
using QuadaRo.MarketData.Interop.CAL.Extensions;
using System;

namespace QuadaRo.MarketData.Interop.CAL
{
    static class FullQuoteExtensions
    {
        /// <summary>
        /// Maps both normal and Unicode field ids to FullQuote properties, with DynamicQuote
        /// properties filling only the ids FullQuote does not define.
        /// </summary>
        static readonly Dictionary<uint, PropertyInfo> fullQuoteFieldLookup;

        static FullQuoteExtensions()
        {
            var lookup = new Dictionary<uint, PropertyInfo>();

            // Contruct fullQuoteFieldLookup
            foreach (PropertyInfo prop in typeof(FullQuote).GetProperties())
            {
                var attribute = Attribute.GetCustomAttribute(prop, typeof(CALFieldAttribute)) as CALFieldAttribute;
                if (attribute != null)
                {
                    // Add throws on a duplicate id, so two FullQuote properties sharing a field or
                    // Unicode id make type initialization fail. A Unicode id of zero means the
                    // property has none.
                    lookup.Add((uint)attribute.FieldValue, prop);
                }
                //Unicode Only fields
                if (attribute != null && attribute.UnicodeField != 0)
                    lookup.Add((uint) attribute.UnicodeField, prop);
            }
            
            // DynamicQuote properties are added only for ids not already present, so a FullQuote
            // property always wins a shared id.
            foreach (PropertyInfo prop in typeof(DynamicQuote).GetProperties())
            {
                var attribute = Attribute.GetCustomAttribute(prop, typeof(CALFieldAttribute)) as CALFieldAttribute;
                if (attribute != null && lookup.ContainsKey((uint) attribute.FieldValue) == false)
                {
                    lookup.Add((uint)attribute.FieldValue, prop);
                }
            }

            fullQuoteFieldLookup = lookup;
        }

        // Generic because it needs to populate different flavors of quote. 
        // Could perhaps be better with some interface refactoring.
        public static T ApplyBlock<T>(this T context, Block block) where T : BaseQuote
        {
            if (block.HasNonFatalError() || block.HasOfflineNotification())
            {
                // The error code is made readable: for example, "EX_SYMBOL_NOT_FOUND" becomes
                // "SYMBOL NOT FOUND". No fields are applied when there is an error.
                context.Error = block.ErrorMsg().Replace("EX_", "").Replace("_", " ");
                return context;
            }
            if (block.IsEmpty())
                return context;

            try
            {
                // Only the first row of the first table is applied. On failure, the exception is
                // wrapped with the block's full text added to the message for diagnosis.
                context.ApplyRowToQuote(block.TableList[0].RowList[0]);
            }
            catch (Exception e)
            {
                var s = e.Message;
                s += block.ToString();
                throw new ArgumentException(s, e);
            }

            return context;
        }

        // Used for getting an entire Dictionary out of a Quote Proto.
        // Performance of this method isn't great, and it is mainly invoked in the Normalized aggregates
        public static void ApplyBlock(this Dictionary<string, object> context, Block b, string symbol)
        {
            if (b.HasNonFatalError() || b.HasOfflineNotification())
            {
                // An error block replaces any accumulated data, leaving only Symbol and Error.
                // Because of this, one error block in CoalesceToFullQuoteDictionary discards the
                // fields from earlier blocks.
                context.Clear();
                context["Symbol"] = symbol;
                context["Error"] = b.ErrorMsg();
                return;
            }

            if (b.IsEmpty())
                return;
            context["Symbol"] = symbol;

            foreach (var cell in b.TableList[0].RowList[0].CellList)
            {
                // The Symbol cell is skipped because the symbol argument supplies that key.
                if (cell.FieldId != (uint)CALField.Symbol)
                {
                    // The indexer throws KeyNotFoundException for a field id with no mapped
                    // property, which ends the whole call.
                    var property = fullQuoteFieldLookup[cell.FieldId];
                    var property_attribute = (CALFieldAttribute)property.GetCustomAttributes(typeof (CALFieldAttribute), false).First();

                    // When the attribute names an override type, the value is read from the cell
                    // property whose name is that type's description, then converted to the target
                    // property's type. For Nullable properties, conversion uses the underlying
                    // type, because Convert.ChangeType cannot target Nullable.
                    var calType = property_attribute.OverrideType;
                    if (calType != CalDataType.Unknown)
                    {
                        var t = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;

                        var override_value = Convert.ChangeType(cell.GetType().GetProperty(calType.GetDescription()).GetValue(cell, null), t);

                        context[fullQuoteFieldLookup[cell.FieldId].Name] = override_value;
                    }
                    else
                    {
                        context[fullQuoteFieldLookup[cell.FieldId].Name] = cell.Value(null);
                    }
                }
            }
        }

        public static T ApplyRowToQuote<T>(this T context, DataGroup.Types.Block.Types.Table.Types.Row row) where T : BaseQuote
        {
            // The value is kept outside the loop so the wrapped exception can report which field
            // failed.
            uint fieldId = 0;
            try
            {
                foreach (var cell in row.CellList)
                {
                    fieldId = cell.FieldId;
                    var property = fullQuoteFieldLookup[cell.FieldId];
                    if (property != null)
                    {
                        if (property.PropertyType.Name == "DateTime")
                        {
                            // Date fields arrive as an unsigned number and are decoded with the
                            // DateFormat of the property's attribute. A null result leaves the
                            // property unchanged.
                            var date = Convert.ToUInt32(cell.Value(null));
                            var attribute = (CALFieldAttribute)property.GetCustomAttributes(typeof(CALFieldAttribute), false).FirstOrDefault();
                            var dateTimeValue = date.AsCALDateTime(attribute.DateFormat);
                            if (dateTimeValue != null)
                            {
                                // Only an exact FullQuote receives direct property writes. Other
                                // quote types receive values by field id through SetValue.
                                if (typeof(T) == typeof(FullQuote))
                                    property.SetValue(context, dateTimeValue, null);
                                else
                                {
                                    context.SetValue((CALField)cell.FieldId, dateTimeValue);
                                }
                            }

                            continue;
                        }
                        if (property.PropertyType.Name == "TimeSpan")
                        {
                            var time = Convert.ToInt32(cell.Value(null));
                            // The value is seconds since midnight. For example, 34215 gives hours
                            // 9, minutes 570 - 540 = 30, seconds 34215 - 32400 - 1800 = 15, so
                            // 09:30:15. TimeSpan's constructor throws for negative or out-of-range
                            // parts, and the wrapper reports the field.
                            var hours = time / 60 / 60;
                            var minutes = (time / 60) - (hours * 60);
                            var seconds = time - hours * 60 * 60 - minutes * 60;
                            var timeValue = new TimeSpan(hours, minutes, seconds);
                            if (typeof(T) == typeof(FullQuote))
                                property.SetValue(context, timeValue, null);
                            else
                            {
                                context.SetValue((CALField)cell.FieldId, timeValue);
                            }

                            continue;
                        }
                    }
                    // Non-date, non-time fields go through the same override-type conversion as
                    // the dictionary path for FullQuote, and the raw cell value otherwise.
                    if (typeof(T) == typeof(FullQuote))
                    {
                        var property_attribute = (CALFieldAttribute)property.GetCustomAttributes(typeof(CALFieldAttribute), false).First();

                        var calType = property_attribute.OverrideType;
                        if (calType != CalDataType.Unknown)
                        {
                            var t = Nullable.GetUnderlyingType(property.PropertyType) ??
                                    property.PropertyType;

                            var override_value = Convert.ChangeType(
                                cell.GetType().GetProperty(calType.GetDescription()).GetValue(cell, null), t);

                            if (typeof (T) == typeof (FullQuote))
                                property.SetValue(context, override_value, null);
                            else
                            {
                                context.SetValue((CALField)cell.FieldId, override_value);
                            }
                        }
                        else
                        {
                            property.SetValue(context, cell.Value(null), null);
                        }
                    }
                    else
                    {
                        // For other BaseQuote types, the raw cell value is passed with the field
                        // id, and SetValue decides how to store it.
                        context.SetValue((CALField)cell.FieldId, cell.Value(null));
                    }
                }
            } catch (Exception e)
            {
                // Every failure becomes an ArgumentException naming the field id, with the
                // original exception kept as InnerException.
                var s = string.Format("Unexpected block data.  Cannot be applied to a Quote [fieldID:{0}]. \n", fieldId);
                throw new ArgumentException(s, e);
            }
            return context;
        }

        public static Dictionary<string, object> AsFullQuoteDictionary(this Block b, string symbol)
        {
            var dictionary = new Dictionary<string, object>();
            dictionary.ApplyBlock(b, symbol);
            return dictionary;
        }

        /// <summary>
        /// Blocks are applied in list order, so a key in a later block overwrites the same key from
        /// an earlier one.
        /// </summary>
        public static Dictionary<string, object> CoalesceToFullQuoteDictionary(this IList<Block> bs, string symbol)
        {
            var dictionary = new Dictionary<string, object>();
            foreach (var block in bs)
            {
                dictionary.ApplyBlock(block, symbol);
            }

            return dictionary;
        }

        public static IObservable<Dictionary<string, object>> WithCalculatedQuoteFields(this IObservable<Dictionary<string, object>> context)
        {
            return Observable.Create<Dictionary<string, object>>(observer =>
                    {
                        // These two variables are created once for each subscriber, so every
                        // subscription keeps its own first-item and previous-close state.
                        Dictionary<string, object> snapshot = null;
                        decimal prevClose = 0.0m;
                        return context.Subscribe(item =>
                            {
                                try
                                {
                                    // Currency and AssetType are derived only from the first item,
                                    // which is usually the full snapshot. Later partial updates do
                                    // not get these keys.
                                    if (snapshot == null)
                                    {
                                        item.ApplyCurrency();
                                        item.ApplyAssetType();
                                        snapshot = item;
                                    }
                                    decimal previousClose;
                                    // The last parseable PreviousClose is remembered, so updates
                                    // without that key still compute net change against it. Until
                                    // one arrives, prevClose stays zero.
                                    if (item.ContainsKey("PreviousClose") && decimal.TryParse(item["PreviousClose"].ToString(), out previousClose))
                                    {
                                        prevClose = previousClose;
                                    }
                                    item.ApplyNetChange(prevClose);
                                    item.Apply52WeekTimestamps();
                                    item.ApplyDailyDateTime();
                                    item.AdjustExRightsTse();
                                }
                                catch (Exception e)
                                {
                                    observer.OnError(e);
                                }
                                observer.OnNext(item);
                            }, observer.OnError, observer.OnCompleted);
                    });
        }

        private static void AdjustExRightsTse(this Dictionary<string, object> quotedata)
        {
            var checkExRightsTse = quotedata.ContainsKey("ExRightsTSE");
            if (checkExRightsTse)
            {
                var exRightsTse = quotedata["ExRightsTSE"];
                // The stored value is cast directly to int before the adjustment in BaseQuote, so
                // it must be a boxed int.
                quotedata["ExRightsTSE"] = BaseQuote.AdjustExRightsTse((int) exRightsTse);

            }
        }

        private static void ApplyCurrency(this Dictionary<string, object> item)
        {
            object currencyCode;
            uint resultCurrency;
            // Nothing happens when the code is missing or does not parse as uint.
            if (!item.TryGetValue("CurrencyCode", out currencyCode) ||
                !uint.TryParse(currencyCode.ToString(), out resultCurrency)) return;
            // Enum.GetName returns null for a number that is not a defined SupportedCurrency
            // value, so Currency can be stored as null.
            item["Currency"] =
                Enum.GetName(typeof (FullQuote.SupportedCurrency), (FullQuote.SupportedCurrency) resultCurrency);
        }
        private static void ApplyAssetType(this Dictionary<string, object> item)
        {
            object assetType;
            uint resultAssetType;
            if (!item.TryGetValue("Category", out assetType) ||
                !uint.TryParse(assetType.ToString(), out resultAssetType)) return;
            item["AssetType"] = Enum.GetName(typeof (SymbolCategory), (SymbolCategory) resultAssetType);
        }
        private static void Apply52WeekTimestamps(this Dictionary<string, object> item)
        {
            int resultMonth = 0, resultDay = 0;
            object rawMonth;
            object rawDay;
            bool hasMonth = item.TryGetValue("High52WeekMonth", out rawMonth);
            bool hasDay = item.TryGetValue("High52WeekDay", out rawDay);
            bool validMonth = rawMonth != null && int.TryParse(rawMonth.ToString(), out resultMonth);
            bool validDay = rawDay != null && int.TryParse(rawDay.ToString(), out resultDay);
            // A timestamp is written only when both month and day exist and parse as int. The
            // current UTC time is the reference for placing that month and day in the right year.
            if (hasMonth && hasDay && validMonth && validDay)
            {
                item["High52WeekTimeStamp"] = FullQuote.Calculate52WeekDateTimeString(resultMonth, resultDay,
                    DateTimeOffset.UtcNow);
            }

            hasMonth = item.TryGetValue("Low52WeekMonth", out rawMonth);
            hasDay = item.TryGetValue("Low52WeekDay", out rawDay);
            validMonth = rawMonth != null && int.TryParse(rawMonth.ToString(), out resultMonth);
            validDay = rawDay != null && int.TryParse(rawDay.ToString(), out resultDay);
            if (hasMonth && hasDay && validMonth && validDay)
            {
                item["Low52WeekTimeStamp"] = FullQuote.Calculate52WeekDateTimeString(resultMonth, resultDay,
                    DateTimeOffset.UtcNow);
            }
        }

        private static void ApplyDailyDateTime(this Dictionary<string, object> item)
        {
            object rawDate = (uint) 0;
            object rawTime = (uint) 0;
            uint resultDate = 0;
            uint resultTime = 0;
            // TryGetValue replaces the zero starting values with null when a key is missing, which
            // the null checks below handle.
            bool hasDailyDate = item.TryGetValue("DailyDate", out rawDate);
            bool hasDailyTime = item.TryGetValue("DailyTime", out rawTime);
            bool validDate = rawDate != null && uint.TryParse(rawDate.ToString(), out resultDate);
            bool validTime = rawTime != null && uint.TryParse(rawTime.ToString(), out resultTime);
            if (hasDailyDate && hasDailyTime && validDate && validTime)
            {
                // The date and time are combined in the OmegaDateTime format, marked as offset
                // zero, and stored as an ISO 8601 round-trip string ending in +00:00.
                item["DailyDateTime"] =
                    new DateTimeOffset(resultDate.AsCALDateTimeOrMinValue(resultTime,
                            CALDateTimeFormat.OmegaDateTime), TimeSpan.Zero)
                        .ToString("o");
            }
        }

        private static void ApplyNetChange(this Dictionary<string, object> item, decimal prevClose)
        {
            if (item.ContainsKey("Last"))
            {
                decimal last;
                bool validLast = decimal.TryParse(item["Last"].ToString(), out last);
                // A zero last or zero previous close is treated as no change, so both outputs are
                // set to zero instead of being calculated.
                bool closedPrevLast = last == 0.0m || prevClose == 0.0m;

                if (validLast && closedPrevLast)
                {
                    item["NetChange"] = 0.0m;
                    item["NetChangePct"] = 0.0m;
                    return;
                }
                // For example, last 105 and previous close 100 give NetChange 5 and NetChangePct
                // 0.05 * 100 = 5.
                var pctChg = ((last - prevClose)/(prevClose));
                item["NetChange"] = last - prevClose;
                item["NetChangePct"] = pctChg*100; //Turned it into a whole number percent
            }
        }
    }
}
