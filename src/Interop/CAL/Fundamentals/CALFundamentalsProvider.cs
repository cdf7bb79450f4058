/*
 * Fetches fundamental field definitions and per-symbol fundamental records over a shared
 * ICalConnection. GetAllFields sends one field-identifier query, waits for a single block within a
 * timeout and turns each row into a FundamentalField. GetFundamentalRecords splits the requested
 * fields by name into dated and dateless groups and runs a separate query for each. Each query
 * streams blocks, decodes record cells, attaches the caller's field objects, adds placeholders for
 * fields with no data and filters by the criteria's attributes. The connection and the timeout set
 * in the constructor are shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Text;
using QuadaRo.MarketData.Common;
using QuadaRo.MarketData.Common.Interfaces;
using QuadaRo.MarketData.Interop.CAL.Extensions;

#pragma warning disable 1591   // Missing XML comment for publicly visible type or member


namespace QuadaRo.MarketData.Interop.CAL.Fundamentals
{
    public class CALFundamentalsProvider : IFundamentalsProvider
    {
        #region Constructor and initialization

        /// <summary>
        /// The timeout is resolved before the connection is stored, and the connection itself is
        /// kept for the provider's lifetime.
        /// </summary>
        public CALFundamentalsProvider(ICalConnection connection, int? timeoutSeconds = null)
        {
            Initialize(timeoutSeconds);
            this.connection = connection;
        }

        void Initialize(int? timeoutSeconds = null)
        {
            // GetValueOrDefault turns null into 0, so null, 0 or -5 all give 15 seconds, while 30
            // gives 30 seconds; Value is only read after the > 0 test, so it never runs on null.
            defaultTimeout = TimeSpan.FromSeconds(timeoutSeconds.GetValueOrDefault() > 0 ? timeoutSeconds.Value : 15);
        }


        #endregion


        public IEnumerable<FundamentalField> GetAllFields(System.Globalization.CultureInfo culture, System.Globalization.RegionInfo region)
        {
            // Take(1) keeps only the first block, and Timeout raises a TimeoutException if it does
            // not arrive within defaultTimeout. Single then blocks the calling thread and throws
            // if the sequence completes without a block.
            var block = connection
                            .StartTransaction(FundamentalQuery.BuildFieldIdentifiersQuery(culture, region))
                            .Take(1)
                            .Timeout(defaultTimeout)
                            .Single()
                            ;
            var list = new List<FundamentalField>();

            // An error or empty block aborts the call, carrying the block's status and extended
            // status; otherwise only the first table of the block is read.
            if (block.HasError() || block.IsEmpty())
            {
                throw new CALBlockException("Block error getting fundamental field list.", (TransactionStatus)block.Status, block.ExtendedStatus);
            }
            else
            {
                // Each row becomes one field, and cells may come in any order; a later cell
                // overwrites a value set by an earlier one.
                foreach (var row in block.TableList[0].RowList)
                {
                    var field = new FundamentalField();

                    foreach (var cell in row.CellList)
                    {
                        // The id cell is handled before the enum cast and read as an unsigned
                        // number. Any other field id that matches no case below is ignored.
                        if (cell.FieldId == (uint)CALField.FieldId)
                        {
                            field.Id = (int)cell.UnsignedValue;
                            continue;
                        }

                        var id = (CALField)cell.FieldId;

                        switch (id)
                        {
                            case CALField.FundamentalGroup:
                                // legacy field, use CALField.FundamentalGroupEx instead.
                                continue;

                            // Both this case and FundamentalNameEx write Name, so whichever cell
                            // comes later in the row wins. Trailing NUL characters are stripped.
                            case CALField.FundamentalName:
                                // legacy field, use CALField.FundamentalNameEx instead.
                                field.Name = cell.StringValue.TrimEnd(new char[] { '\0' });
                                break;

                            case CALField.FundamentalNameEx:
                                if (cell.HasBytesValue)
                                {
                                    // Encoding.Unicode decodes the bytes as UTF-16 little-endian;
                                    // without a bytes value, Name keeps whatever an earlier cell
                                    // set.
                                    field.Name = cell.BytesValue.ToString(Encoding.Unicode).TrimEnd(new char[] { '\0' });
                                }
                                break;

                            case CALField.FundamentalDescriptionEx:
                                if (cell.HasBytesValue)
                                {
                                    field.Description = cell.BytesValue.ToString(Encoding.Unicode).TrimEnd(new char[] { '\0' });
                                }
                                break;

                            case CALField.FundamentalGroupEx:
                                if (cell.HasBytesValue)
                                {
                                    field.Group = cell.BytesValue.ToString(Encoding.Unicode).TrimEnd(new char[] { '\0' });
                                }
                                break;

                            case CALField.FundamentalAttributes:
                                // The raw unsigned value is cast straight to the enum with no
                                // range check.
                                field.Attributes = (FundamentalField.AttributesType)cell.UnsignedValue;
                                break;
                        }
                    }

                    // The field is added even when the row had no FieldId cell.
                    list.Add(field);
                }
            }

            return list;
        }

        // Fundamentals with dates and fundamentals without dates cannot be queried in the same request.
        // So this function splits them.
        void SeparateFundamentalFields(IEnumerable<FundamentalField> fields, out List<FundamentalField> regularFields, out List<FundamentalField> datelessFields)
        {
            regularFields = new List<FundamentalField>();
            datelessFields = new List<FundamentalField>();

            // Matching uses the HashSet's default string comparer, so it is exact and
            // case-sensitive. A field named "sm_flags" would go to the dated group.
            foreach (var field in fields)
            {
                if (_fieldsForNoDates.Contains(field.Name))
                {
                    datelessFields.Add(field);
                }
                else
                {
                    regularFields.Add(field);
                }
            }
        }


        /// <summary>
        /// Records from the dated query come first in the result, followed by records from the
        /// dateless query. When a group is empty, its query is skipped entirely.
        /// </summary>
        public IEnumerable<FundamentalRecord> GetFundamentalRecords(string symbol, IEnumerable<FundamentalField> fields, FundamentalQueryCriteria criteria)
        {
            List<FundamentalField> regularFields;
            List<FundamentalField> datelessFields;

            SeparateFundamentalFields(fields, out regularFields, out datelessFields);

            var records = new List<FundamentalRecord>();
            if (regularFields.Count > 0)
            {
                records.AddRange(GetFundamentalRecordsImpl(symbol, regularFields, criteria));
            }

            if (datelessFields.Count > 0)
            {
                // Both dates are DateTime.MinValue, but culture, fiscal period, fiscal months and
                // consolidation are carried over. As a result, the attribute filters in
                // GetFundamentalRecordsImpl still apply to dateless records.
                var modifiedCriteria = FundamentalQueryCriteria.Create(DateTime.MinValue, DateTime.MinValue,
                                                        criteria.Culture,
                                                        criteria.FiscalPeriod, criteria.FiscalMonths, criteria.Consolidated);
                records.AddRange(GetFundamentalRecordsImpl(symbol, datelessFields, modifiedCriteria));
            }

            return records;
        }


        IEnumerable<FundamentalRecord> GetFundamentalRecordsImpl(string symbol, IEnumerable<FundamentalField> fields, FundamentalQueryCriteria criteria)
        {
            if (fields == null) throw new ArgumentNullException("fields");
            // Materialising once avoids enumerating the caller's sequence twice.
            var fieldList = fields as IList<FundamentalField> ?? fields.ToList();
            // ToDictionary throws ArgumentException if two requested fields share an Id. The map
            // lets decoded records, which arrive carrying only an Id, be pointed at the caller's
            // field object.
            var fieldMap = fieldList.ToDictionary(f => (uint)f.Id);
            var fieldIds = fieldMap.Keys.ToArray();

            string query = FundamentalQuery.BuildQuery(symbol, fieldIds, criteria);
            var observable = connection.StartTransaction(query).TakeUntilHistoryComplete();

            // TakeWhile stops at the first block reporting no data, and that block is not yielded.
            // ToEnumerable makes the loop below wait on each block as it arrives.
            var blocks = observable.TakeWhile(b => !b.HasNoData()).ToEnumerable();
            var recordsById = new Dictionary<uint, List<FundamentalRecord>>();

            foreach (var block in blocks)
            {
                // An error or offline notification aborts the whole call, so records from earlier
                // blocks are discarded. The query and the block are attached to the exception for
                // diagnosis.
                if ((block.HasError() || block.HasOfflineNotification()) && !block.HasNoData())
                {
                    var exception = new CALBlockException(block.ErrorMsg(), (TransactionStatus)block.Status, block.ExtendedStatus);
                    exception.Query = query;
                    exception.Block = block;
                    throw exception;
                }

                // ReadRecordsFromBlock is lazy, so its cells are decoded here, one block at a
                // time.
                foreach (var record in ReadRecordsFromBlock(block))
                {
                    // A record whose Id was not requested raises KeyNotFoundException from the map
                    // lookup.
                    record.Field = fieldMap[(uint)record.Field.Id];

                    // Grouping by Id keeps the arrival order of records within each field.
                    if (recordsById.ContainsKey((uint)record.Field.Id))
                    {
                        recordsById[(uint)record.Field.Id].Add(record);
                    }
                    else
                    {
                        recordsById.Add((uint)record.Field.Id, new List<FundamentalRecord> { record });
                    }
                }
            }


            // The capacity is only a hint, since one field may contribute several records.
            var list = new List<FundamentalRecord>(fieldIds.Length);

            // The output follows the caller's field order rather than arrival order. A field with
            // no records gets one placeholder whose Value is null, so every requested field
            // appears at least once before filtering.
            foreach (var field in fieldList)
            {
                if (recordsById.ContainsKey((uint)field.Id))
                {
                    list.AddRange(recordsById[(uint)field.Id]);
                }
                else
                {
                    list.Add(new FundamentalRecord { Field = field, Value = null });
                }
            }

            // after we've obtained all records from the blocks, filter by attributes in criteria

            if (criteria.Consolidated != null)
            {
                // Only records whose Attributes is a Results instance with a different
                // Consolidated value are dropped. For example, with Consolidated true, a Results
                // record marked false is removed, while records with other or no attributes pass
                // through.
                list = list.Select(record => new { record = record, attr = record.Attributes as FundamentalRecord.Results })
                           .Where(a => a.attr == null || a.attr.Consolidated == criteria.Consolidated.Value)
                           .Select(a => a.record)
                           .ToList();
            }

            if (criteria.FiscalMonths != null)
            {
                // Same rule for FiscalMonths: a Results record with 3 months is dropped when 12 is
                // requested. Non-Results records are kept.
                list = list.Select(record => new { record = record, attr = record.Attributes as FundamentalRecord.Results })
                           .Where(a => a.attr == null || a.attr.FiscalMonths == criteria.FiscalMonths.Value)
                           .Select(a => a.record)
                           .ToList();
            }

            if (criteria.FiscalPeriod != null)
            {
                // Same rule for FiscalPeriod. The three filters run in sequence, so a record must
                // pass every criterion that is set.
                list = list.Select(record => new { record = record, attr = record.Attributes as FundamentalRecord.Results })
                           .Where(a => a.attr == null || a.attr.FiscalPeriod == criteria.FiscalPeriod.Value)
                           .Select(a => a.record)
                           .ToList();
            }

            return list;
        }


        IEnumerable<FundamentalRecord> ReadRecordsFromBlock(DataGroup.Types.Block block)
        {
            var tables = block.TableList;
            // All tables, rows and cells are flattened lazily; the table and row wrappers are
            // carried along, but only the cell is used.
            var rows = tables.SelectMany(table => table.RowList, (table, row) => new { table = table, row = row });
            var cells = rows.SelectMany(a => a.row.CellList, (a, cell) => new { rowa = a, cell = cell });

            // Only cells with field id 4096 and a non-empty bytes value are decoded into records.
            var recordCells = cells
                                .Where(a => a.cell.FieldId == 4096u)
                                .Where(a => !a.cell.BytesValue.IsEmpty);

            // Each qualifying cell's bytes are copied to an array and handed to
            // CALFundamentalRecordBuilder.Build, yielding one record per cell.
            return recordCells.Select(a => CALFundamentalRecordBuilder.Build(a.cell.BytesValue.ToByteArray()));
        }


        #region Fields

        /// <summary>
        /// Set once in Initialize and used only by GetAllFields; the record queries apply no
        /// timeout of their own.
        /// </summary>
        TimeSpan defaultTimeout;
        readonly ICalConnection connection;
        /// <summary>
        /// Fields whose names appear here are routed to the dateless query by
        /// SeparateFundamentalFields. Matching is by exact name.
        /// </summary>
        readonly static HashSet<string> _fieldsForNoDates = new HashSet<string>()
        {
            // CBRS
            "CAC_TOPIX",
            "CAC_NK300",
            "CAC_OUTS2",
            "CAC_LISTS",
            "CAC_PUBST",
            "CAC_BSADJ",
            "CAC_LKADJ",
            "CAC_RNIDX",
            "CB_LBTR",
            "CB_MTBCB",
            "CB_MTBCS",
            "CB_MTBSB",
            "CB_MTBSS",
            "CB_MTBCSB",
            "CB_MTBCSS",
            "CB_MTB3B",
            "CB_MTB3S",
            "CB_MTB3SB",
            "CB_MTB3SS",
            "CB_MTBCB1WD",
            "CB_MTBCS1WD",
            "CB_MTBSB1WD",
            "CB_MTBSS1WD",
            "CB_MTBCSB1WD",
            "CB_MTBCSS1WD",
            "CB_UNIT",
            "CB_SICCD",
            "CB_SECTION",
            "CB_AGTFLG",
            "CB_BOTFLG",

            // OLE fields
            "OLE_Loaned_Shares_New",
            "OLE_Loaned_Shares_Repay",
            "OLE_Loaned_Shares_Outstanding",
            "OLE_Borrowed_Shares_New",
            "OLE_Borrowed_Shares_Repay",
            "OLE_Borrowed_Shares_Outstanding",
            "OLE_Turnover_Period",
            "OLE_Status_of_Premium_Chg",
            "OLE_No_Days_of_Daily_Interest",
            "OLE_Lending_Fee",
            "OLE_Total_Turnover_Period",
            "OLE_Stock_Lending_Rate",
            "OLE_Settlement_Date",
            "OLE_Class_of_Loan_Trade_Issue",

            // OLF fields
            "OLF_Loaned_Shares_New",
            "OLF_Loaned_Shares_Repay",
            "OLF_Loaned_Shares_Outstanding",
            "OLF_Borrowed_Shares_New",
            "OLF_Borrowed_Shares_Repay",
            "OLF_Borrowed_Shares_Outstanding",
            "OLF_Turnover_Period",
            "OLF_Status_of_Premium_Chg",
            "OLF_No_Days_of_Daily_Interest",
            "OLF_Lending_Fee",
            "OLF_Total_Turnover_Period",
            "OLF_Stock_Lending_Rate",
            "OLF_Settlement_Date",
            "OLF_Class_of_Loan_Trade_Issue",

            // SM fields
            "SM_Flags",
            "SM_FTerm_DD",
            "SM_FTerm_MM",
            "SM_ITerm",
            "SM_PrefExch",
            "SM_Size",
    };

        #endregion


    }
}
