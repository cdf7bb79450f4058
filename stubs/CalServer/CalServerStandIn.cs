// Stand-in for the CAL market-data server (the library's host, which cannot run here).
// It implements ICALConnectionInterop and is handed to `new CALConnection(standIn)`. It keeps
// tables of rows loaded from a plain data file (CalData.cs), answers each CQL query from them
// as ../shared/CAL-PROTOCOL.md describes, keeps each ADVISE until StopTransaction, and pushes
// the rows that Change and AddRow alter to the ADVISE subscriptions that selected them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Subjects;
using System.Text.RegularExpressions;
using System.Threading;
using Google.Protobuf;
using QuadaRo.MarketData.Interop.CAL;
using Block = QuadaRo.MarketData.Interop.CAL.DataGroup.Types.Block;
using Row = QuadaRo.MarketData.Interop.CAL.DataGroup.Types.Block.Types.Table.Types.Row;

namespace QuadaRo.MarketData.Stubs
{
    public sealed partial class CalServerStandIn : ICALConnectionInterop
    {
        public const uint Version = 0x00090101;

        private static readonly Regex QueryPattern = new Regex(
            @"^\s*(REQUEST|ADVISE)\s+(.*?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(.*?))?(?:\s+GROUP_BY\s+\d+)?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex ConditionPattern = new Regex("(\\d+)\\s*=\\s*\"([^\"]*)\"");
        private static readonly Regex ChartPattern = new Regex(@"^CHART\((\w+)", RegexOptions.IgnoreCase);

        private readonly object _lock = new object();
        private readonly Subject<byte[]> _bytes = new Subject<byte[]>();
        private readonly Dictionary<string, List<DataRow>> _tables;
        private readonly Dictionary<uint, Subscription> _subscriptions = new Dictionary<uint, Subscription>();
        private long _nextId;
        private uint _answering;

        public CalServerStandIn(string dataFile)
        {
            _tables = CalData.Load(dataFile);
        }

        public bool IsConnected { get; private set; }

        public IObservable<byte[]> ByteStream { get { return _bytes; } }

        public uint GetNextTransactionIdentifier()
        {
            return (uint)Interlocked.Increment(ref _nextId);
        }

        public uint GetVersion() { return Version; }

        public void Connect() { IsConnected = true; }

        public void SilentConnect() { IsConnected = true; }

        public void Disconnect() { IsConnected = false; }

        public void Dispose()
        {
            lock (_lock)
            {
                IsConnected = false;
                _subscriptions.Clear();
            }
        }

        public void StartTransaction(uint id, string query)
        {
            lock (_lock)
            {
                var q = Query.Parse(query);
                _answering = id;
                Subscription subscription;
                var blocks = Answer(q, out subscription);
                if (q.Advise && subscription != null)
                    _subscriptions[id] = subscription;
                Push(id, blocks);
            }
        }

        public void StopTransaction(uint transactionId)
        {
            lock (_lock)
            {
                _subscriptions.Remove(transactionId);
            }
        }

        /// <summary>
        /// Sets cells ("field=kind:value|...") of the rows of a table whose keyField is key, and
        /// pushes the changed fields to each ADVISE that selected such a row.
        /// </summary>
        public void Change(string table, uint keyField, string key, string cells)
        {
            lock (_lock)
            {
                foreach (var row in Rows(table).Where(r => Same(r.Text(keyField), key)))
                {
                    var changed = row.Set(cells);
                    PushToSubscribers(table, row, changed);
                }
            }
        }

        /// <summary>
        /// Adds a row ("field=kind:value|...") to a table and pushes it to each ADVISE that selects it.
        /// </summary>
        public void AddRow(string table, string cells)
        {
            lock (_lock)
            {
                var row = new DataRow();
                row.Set(cells);
                Rows(table).Add(row);
                PushToSubscribers(table, row, row.Cells.Keys.ToList());
            }
        }

        private void PushToSubscribers(string table, DataRow row, List<uint> changed)
        {
            foreach (var pair in _subscriptions.ToList())
            {
                var s = pair.Value;
                if (!string.Equals(s.Table, table, StringComparison.OrdinalIgnoreCase) || !s.Selects(row)) continue;
                if (s.Reanswer != null)
                {
                    Push(pair.Key, s.Reanswer());
                    continue;
                }
                var fields = s.Fields.Where(changed.Contains).ToList();
                if (fields.Count > 0)
                    Push(pair.Key, new[] { MakeBlock(TransactionStatus.Done, new[] { Project(row, fields) }) });
            }
        }

        private void Push(uint id, IEnumerable<Block> blocks)
        {
            var group = new DataGroup();
            foreach (var block in blocks)
            {
                block.TransactionId = id;
                group.BlockList.Add(block);
            }
            _bytes.OnNext(group.ToByteArray());
        }

        private List<DataRow> Rows(string table)
        {
            List<DataRow> rows;
            if (!_tables.TryGetValue(table, out rows))
                _tables[table] = rows = new List<DataRow>();
            return rows;
        }

        private IEnumerable<Block> Answer(Query q, out Subscription subscription)
        {
            subscription = null;
            switch (q.Table.ToUpperInvariant())
            {
                case "SYMBOL_DATA":
                    return q.Chart != null ? AnswerChart(q, out subscription) : AnswerSymbolData(q, out subscription);
                case "SYMBOL_LIST":
                    return AnswerSymbolList(q, out subscription);
                case "NASDAQ_LEVELII":
                    return AnswerLevel2(q, out subscription);
                case "FEED_STATUS":
                case "ENTITLEMENTS":
                case "ECN_INFO":
                    var rows = Select(q.Table, q);
                    subscription = new Subscription(q.Table, rows.Contains, q.Fields);
                    return new[] { MakeBlock(TransactionStatus.Done, rows.Select(r => Project(r, q.Fields))) };
                default:
                    return AnswerOther(q, out subscription);
            }
        }

        private IEnumerable<Block> AnswerSymbolData(Query q, out Subscription subscription)
        {
            subscription = null;
            var rows = Select("SYMBOL_DATA", q);
            if (rows.Count == 0)
                return new[] { ErrorBlock(ExtendedTransactionStatus.EX_INVALID_SYMBOL) };
            subscription = new Subscription("SYMBOL_DATA", rows.Contains, q.Fields);
            return new[] { MakeBlock(TransactionStatus.Done, rows.Select(r => Project(r, q.Fields))) };
        }

        /// <summary>The rows of a table that the query's conditions on the fields those rows carry select.</summary>
        private List<DataRow> Select(string table, Query q, Func<uint, string, DataRow, bool> match = null)
        {
            var rows = Rows(table);
            var carried = new HashSet<uint>(rows.SelectMany(r => r.Cells.Keys));
            var conditions = q.Where.Where(c => carried.Contains(c.Key)).ToList();
            return rows.Where(r => conditions.All(c => match != null ? match(c.Key, c.Value, r) : Same(r.Text(c.Key), c.Value))).ToList();
        }

        private static bool Same(string a, string b)
        {
            return a != null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static Row Project(DataRow row, IEnumerable<uint> fields)
        {
            var result = new Row();
            foreach (var field in fields)
            {
                DataCell cell;
                if (row.Cells.TryGetValue(field, out cell))
                    result.CellList.Add(cell.ToCell());
            }
            return result;
        }

        private static Block MakeBlock(TransactionStatus status, IEnumerable<Row> rows, bool keepEmptyTable = false)
        {
            var block = new Block { Status = (ulong)status };
            var table = new Block.Types.Table();
            table.RowList.AddRange(rows);
            if (table.RowList.Count > 0 || keepEmptyTable)
                block.TableList.Add(table);
            return block;
        }

        private static Block ErrorBlock(ExtendedTransactionStatus extended, TransactionStatus status = TransactionStatus.Error)
        {
            return new Block { Status = (ulong)(status | TransactionStatus.EXTENDED_STATUS_MSG), ExtendedStatus = extended };
        }

        /// <summary>History rows as pending blocks, the last one in a block that completes the history.</summary>
        private static IEnumerable<Block> HistoryBlocks(List<Row> rows)
        {
            if (rows.Count > 1)
                yield return MakeBlock(TransactionStatus.History | TransactionStatus.Pending, rows.Take(rows.Count - 1));
            yield return MakeBlock(TransactionStatus.History, rows.Skip(Math.Max(0, rows.Count - 1)));
        }

        private sealed class Subscription
        {
            public Subscription(string table, Func<DataRow, bool> selects, List<uint> fields, Func<IEnumerable<Block>> reanswer = null)
            {
                Table = table;
                Selects = selects;
                Fields = fields;
                Reanswer = reanswer;
            }

            public string Table { get; private set; }
            public Func<DataRow, bool> Selects { get; private set; }
            public List<uint> Fields { get; private set; }
            public Func<IEnumerable<Block>> Reanswer { get; private set; }
        }

        private sealed class Query
        {
            public bool Advise;
            public string Table;
            public string Chart;
            public List<uint> Fields = new List<uint>();
            public Dictionary<uint, string> Where = new Dictionary<uint, string>();

            public string Param(uint field)
            {
                string value;
                return Where.TryGetValue(field, out value) ? value : null;
            }

            public static Query Parse(string cql)
            {
                var m = QueryPattern.Match(cql);
                if (!m.Success)
                    throw new ArgumentException("Not a CQL query: " + cql);
                var q = new Query { Advise = m.Groups[1].Value.ToUpperInvariant() == "ADVISE", Table = m.Groups[3].Value };
                var fields = m.Groups[2].Value.Trim();
                var chart = ChartPattern.Match(fields);
                if (chart.Success)
                    q.Chart = chart.Groups[1].Value.ToUpperInvariant();
                else
                    q.Fields = fields.Split(',').Select(f => uint.Parse(f.Trim(), CultureInfo.InvariantCulture)).ToList();
                foreach (Match c in ConditionPattern.Matches(m.Groups[4].Value))
                    q.Where[uint.Parse(c.Groups[1].Value, CultureInfo.InvariantCulture)] = c.Groups[2].Value;
                return q;
            }
        }
    }
}
