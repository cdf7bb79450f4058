// Part of the CAL server stand-in (see CalServerStandIn.cs): scans, news and fundamentals.
// It keeps scan values and fundamentals as rows and encodes them into the binary records that
// the library's ScanRecords and CALFundamentalRecordBuilder read, as the server does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Google.Protobuf;
using QuadaRo.MarketData.Interop.CAL;
using Block = QuadaRo.MarketData.Interop.CAL.DataGroup.Types.Block;
using Row = QuadaRo.MarketData.Interop.CAL.DataGroup.Types.Block.Types.Table.Types.Row;

namespace QuadaRo.MarketData.Stubs
{
    public sealed partial class CalServerStandIn
    {
        private static readonly Regex FieldItem = new Regex(@"^\^(\d+)");
        private readonly Dictionary<uint, List<string>> _scanColumns = new Dictionary<uint, List<string>>();

        private IEnumerable<Block> AnswerOther(Query q, out Subscription subscription)
        {
            subscription = null;
            switch (q.Table.ToUpperInvariant())
            {
                case "SCANNING":
                    return q.Param(365) != null ? AnswerScanColumns(q) : AnswerScan(q);
                case "GLOBALNEWS":
                    return q.Param(262) != null ? AnswerStory(q) : AnswerHeadlines(q);
                case "FUNDAMENTAL":
                    return q.Param(31) != null ? AnswerFundamentals(q) : new[] { MakeBlock(TransactionStatus.Done, Rows("FUNDAMENTAL_FIELDS").Select(r => Project(r, q.Fields))) };
                default:
                    return new[] { ErrorBlock(ExtendedTransactionStatus.EX_INVALID_QUERY) };
            }
        }

        /// <summary>
        /// Headlines of the symbols (31, "A,B[@Provider=p...]") or with the words (242, "*" for all),
        /// newest first, at most 195: a block each, then a block that completes the history.
        /// </summary>
        private IEnumerable<Block> AnswerHeadlines(Query q)
        {
            var filter = q.Param(31) ?? q.Param(242) ?? "*";
            var bracket = filter.IndexOf('[');
            var providers = bracket < 0 ? new List<string>() : Regex.Matches(filter.Substring(bracket), @"@Provider=([^@\]]+)").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            var terms = (bracket < 0 ? filter : filter.Substring(0, bracket)).Split(q.Param(31) != null ? ',' : ' ').Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
            var headlines = Rows("GLOBALNEWS")
                .Where(r => providers.Count == 0 || providers.Any(p => Same(r.Text(454), p) || Same(r.Text(437), p)))
                .Where(r => q.Param(31) != null
                    ? (r.Text(627) ?? "").Split('+').Select(x => x.Split(',')[0]).Intersect(terms, StringComparer.OrdinalIgnoreCase).Any()
                    : terms.Contains("*") || terms.Any(t => (r.Text(96) ?? "").IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderByDescending(r => r.Cells[280].Number).ThenByDescending(r => r.Cells[281].Number)
                .Take(int.Parse(q.Param(195) ?? "500", CultureInfo.InvariantCulture));
            return headlines.Select(r => MakeBlock(TransactionStatus.History | TransactionStatus.Pending, new[] { Project(r, q.Fields) }))
                .Concat(new[] { MakeBlock(TransactionStatus.History, new Row[0]) }).ToList();
        }

        /// <summary>A pending block, then the story (262, 437) or a no-data block.</summary>
        private IEnumerable<Block> AnswerStory(Query q)
        {
            var story = Select("GLOBALNEWS", q);
            return new[]
            {
                MakeBlock(TransactionStatus.History | TransactionStatus.Pending, new Row[0]),
                story.Count == 0 ? MakeBlock(TransactionStatus.NoData, new Row[0]) : MakeBlock(TransactionStatus.Done, story.Select(r => Project(r, q.Fields)))
            };
        }

        /// <summary>
        /// The symbol's records of the asked fields, dated ones between 276 and 228 when dates are
        /// asked (510), else all of them: a record (cell 4096) a block, then a block that
        /// completes the history.
        /// </summary>
        private IEnumerable<Block> AnswerFundamentals(Query q)
        {
            var dated = q.Param(510) != null;
            var start = q.Param(276) != null ? ChartDay(q.Param(276)) : decimal.MinValue;
            var end = q.Param(228) != null ? ChartDay(q.Param(228)) : decimal.MaxValue;
            var records = Rows("FUNDAMENTAL")
                .Where(r => Same(r.Text(31), q.Param(31)) && r.Cells.Keys.Any(k => k != 31 && q.Fields.Contains(k)))
                .Where(r =>
                {
                    var recorded = RecordDate(r, "recorded");
                    if (!dated) return true;
                    if (recorded == null) return false;
                    var day = (decimal)(recorded.Value - DataCell.CalEpoch).TotalDays;
                    return dated && day >= start && day <= end;
                });
            return records.Select(r =>
            {
                var row = new Row();
                row.CellList.Add(new Row.Types.Cell { FieldId = 4096, FieldType = FieldType.STREAM, BytesValue = ByteString.CopyFrom(Record(r.Cells.Values.First(c => c.Field != 31), r)) });
                return MakeBlock(TransactionStatus.History | TransactionStatus.Pending, new[] { row });
            }).Concat(new[] { MakeBlock(TransactionStatus.History, new Row[0]) }).ToList();
        }

        /// <summary>The symbols of the universe (359) that the criteria (33) keep, each with a record per column.</summary>
        private IEnumerable<Block> AnswerScan(Query q)
        {
            var universe = q.Param(359);
            var symbols = universe == null || universe == "0"
                ? Rows("SCAN_VALUES").Select(r => r.Attributes["symbol"]).ToList()
                : Members(universe).Select(r => r.Text(31)).ToList();
            var region = q.Param(511) ?? "US";
            symbols = symbols.Where(sym => Same(Rows("SYMBOL_DATA").Where(r => r.Text(31) == sym).Select(r => r.Text(511)).FirstOrDefault() ?? region, region)).ToList();
            symbols.AddRange(Split(q.Param(34)).Except(symbols));
            symbols = symbols.Except(Split(q.Param(35))).ToList();

            var columns = new List<string>();
            var kept = symbols.Where(sym => Keeps(q.Param(33) ?? "", ScanValues(sym), columns)).ToList();
            _scanColumns[_answering] = columns;

            var rows = kept.Select(sym =>
            {
                var row = new Row();
                row.CellList.Add(new DataCell(31, 's', sym).ToCell());
                row.CellList.Add(new Row.Types.Cell { FieldId = 36, FieldType = FieldType.STREAM, BytesValue = ByteString.CopyFrom(ScanRecords(ScanValues(sym), columns)) });
                return row;
            });
            return new[] { MakeBlock(TransactionStatus.Done, rows) };
        }

        /// <summary>One row per record column of an earlier scan: 38 its number, 39 its name.</summary>
        private IEnumerable<Block> AnswerScanColumns(Query q)
        {
            List<string> columns;
            _scanColumns.TryGetValue(uint.Parse(q.Param(365), CultureInfo.InvariantCulture), out columns);
            var rows = (columns ?? new List<string>()).Select((name, i) =>
            {
                var row = new DataRow();
                row.Cells[38] = new DataCell(38, 'u', (i + 1).ToString(CultureInfo.InvariantCulture));
                row.Cells[39] = new DataCell(39, 's', name);
                return Project(row, q.Fields);
            });
            return new[] { MakeBlock(TransactionStatus.Done, rows) };
        }

        private static IEnumerable<string> Split(string list)
        {
            return (list ?? "").Split(';').Select(s => s.Trim()).Where(s => s.Length > 0);
        }

        private DataRow ScanValues(string symbol)
        {
            return Rows("SCAN_VALUES").FirstOrDefault(r => r.Attributes["symbol"] == symbol) ?? new DataRow();
        }

        /// <summary>
        /// Evaluates a scan expression on a symbol's scan values: "(a)op(b)" compares two items,
        /// "(x)=(DISPLAY)" only shows x, XAND / OR join criteria. The items it compares or shows
        /// are added to columns. Ranking operators (top#, min, ...) keep every symbol.
        /// </summary>
        private static bool Keeps(string expression, DataRow values, List<string> columns)
        {
            var parts = Parts(Unwrap(expression));
            if (parts.Count != 3)
                return true;
            var op = parts[1];
            if (op == "XAND" || op == "OR")
            {
                var left = Keeps(parts[0], values, columns);
                var right = Keeps(parts[2], values, columns);
                return op == "OR" ? left || right : left && right;
            }

            if (columns != null && !columns.Contains(parts[0]))
                columns.Add(parts[0]);
            if (Unwrap(parts[2]) == "DISPLAY")
                return true;

            var a = ItemValue(parts[0], values);
            var b = ItemValue(parts[2], values);
            if (a == null || b == null)
                return false;
            if (op == "like")
                return a.ToString().IndexOf(b.ToString(), StringComparison.OrdinalIgnoreCase) >= 0;
            var c = a is decimal && b is decimal ? ((decimal)a).CompareTo((decimal)b) : string.Compare(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase);
            switch (op)
            {
                case ">": return c > 0;
                case ">=": return c >= 0;
                case "=": return c == 0;
                case "<": return c < 0;
                case "<=": return c <= 0;
                case "<>": return c != 0;
                default: return true;
            }
        }

        /// <summary>A scan item's value: a field (^id), a number, text, or two items joined by + - * /.</summary>
        private static object ItemValue(string item, DataRow values)
        {
            var inner = Unwrap(item);
            var parts = Parts(inner);
            if (parts.Count == 3)
            {
                var a = ItemValue(parts[0], values) as decimal?;
                var b = ItemValue(parts[2], values) as decimal?;
                if (a == null || b == null) return null;
                switch (parts[1])
                {
                    case "+": return a + b;
                    case "-": return a - b;
                    case "*": return a * b;
                    default: return b == 0 ? (object)null : a / b;
                }
            }
            var field = FieldItem.Match(inner);
            if (field.Success)
            {
                DataCell cell;
                if (!values.Cells.TryGetValue(uint.Parse(field.Groups[1].Value, CultureInfo.InvariantCulture), out cell))
                    return null;
                return "sw".IndexOf(cell.Kind) >= 0 ? (object)cell.Text : cell.Number;
            }
            decimal number;
            return decimal.TryParse(inner, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? (object)number : inner;
        }

        /// <summary>Strips the parentheses that enclose the whole text.</summary>
        private static string Unwrap(string text)
        {
            text = text.Trim();
            if (text.StartsWith("(") && Close(text, 0) == text.Length - 1)
                return text.Substring(1, text.Length - 2);
            return text;
        }

        /// <summary>Splits "(a)op(b)" into a, op and b; anything else stays whole.</summary>
        private static List<string> Parts(string text)
        {
            if (!text.StartsWith("("))
                return new List<string> { text };
            var end = Close(text, 0);
            var next = text.IndexOf('(', end + 1);
            if (end < 0 || next < 0 || Close(text, next) != text.Length - 1)
                return new List<string> { text };
            return new List<string> { text.Substring(0, end + 1), text.Substring(end + 1, next - end - 1).Trim(), text.Substring(next) };
        }

        private static int Close(string text, int open)
        {
            var depth = 0;
            for (int i = open; i < text.Length; i++)
            {
                if (text[i] == '(') depth++;
                else if (text[i] == ')' && --depth == 0) return i;
            }
            return -1;
        }

        /// <summary>ScanRecords' layout: size, count, then per column its size, number and a record.</summary>
        private static byte[] ScanRecords(DataRow values, List<string> columns)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            w.Write(0u);
            w.Write((uint)columns.Count);
            for (int i = 0; i < columns.Count; i++)
            {
                var field = FieldItem.Match(Unwrap(columns[i]));
                DataCell cell = null;
                if (field.Success)
                    values.Cells.TryGetValue(uint.Parse(field.Groups[1].Value, CultureInfo.InvariantCulture), out cell);
                var record = Record(cell, null);
                w.Write((uint)(record.Length + 5));
                w.Write((byte)(i + 1));
                w.Write(record);
            }
            var bytes = stream.ToArray();
            BitConverter.GetBytes((uint)bytes.Length).CopyTo(bytes, 0);
            return bytes;
        }

        /// <summary>
        /// CALFundamentalRecordBuilder's layout: the extended one for a fundamental row (its dates,
        /// and "results=months,period,accounting,consolidated" or "transfer=order,classification"),
        /// else the legacy one; the value as a double, 512 bytes of text, or a date and time.
        /// </summary>
        private static byte[] Record(DataCell value, DataRow fundamental)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            var type = value == null ? 0x10 : value.Kind == 'w' ? 0x200 : value.Kind == 's' ? 0x2 : value.Kind == 'D' ? 0x4 : 0x1;
            w.Write(0u);
            if (fundamental != null)
            {
                w.Write(3u);
                w.Write(36u);
                foreach (var date in new[] { "period", "announced", "recorded" })
                    WriteDate(w, RecordDate(fundamental, date) ?? DateTime.MinValue);
                string results, transfer;
                fundamental.Attributes.TryGetValue("results", out results);
                fundamental.Attributes.TryGetValue("transfer", out transfer);
                var attributes = new byte[4];
                (results ?? transfer ?? "").Split(',').Where(a => a.Length > 0).Select(a => byte.Parse(a, CultureInfo.InvariantCulture)).ToArray().CopyTo(attributes, 0);
                w.Write(attributes);
                w.Write((ushort)value.Field);
                w.Write((ushort)type);
                w.Write(results != null ? 1u : transfer != null ? 2u : 0u);
            }
            else
            {
                w.Write(1u);
                WriteDate(w, DateTime.MinValue);
                w.Write((ushort)(value == null ? 0 : value.Field));
                w.Write((ushort)type);
                w.Write(0u);
            }
            if (type == 0x1)
                w.Write((double)value.Number);
            else if (type == 0x4)
            {
                WriteDate(w, value.Date);
                w.Write(new byte[4]);
            }
            else if (type != 0x10)
            {
                var text = new byte[512];
                (type == 0x200 ? Encoding.Unicode : Encoding.UTF8).GetBytes(value.Text).CopyTo(text, 0);
                w.Write(text);
            }
            var bytes = stream.ToArray();
            BitConverter.GetBytes((uint)bytes.Length).CopyTo(bytes, 0);
            return bytes;
        }

        private static DateTime? RecordDate(DataRow row, string name)
        {
            string value;
            return row.Attributes.TryGetValue(name, out value) ? DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture) : (DateTime?)null;
        }

        private static void WriteDate(BinaryWriter w, DateTime date)
        {
            w.Write((byte)date.Day);
            w.Write((byte)date.Month);
            w.Write((ushort)date.Year);
        }
    }
}
