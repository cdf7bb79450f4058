// Part of the CAL server stand-in (see CalServerStandIn.cs): the rows it answers from,
// read from a plain data file.
//
// Format: "[TABLE]" starts a table; each further line is one row of cells separated by "|";
// a cell is "field=kind:value", kinds: s text, w wide text, u unsigned, i signed, l 64-bit,
// d double, f float, p price (decimal text), b bytes (hex), D date (yyyy-MM-dd, sent as CAL
// days), T time (HH:mm:ss, sent as seconds). A cell whose key is a name ("members=A,B")
// is an attribute of the row that the stand-in reads itself. "#" starts a comment line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Google.Protobuf;
using QuadaRo.MarketData.Interop.CAL;
using Cell = QuadaRo.MarketData.Interop.CAL.DataGroup.Types.Block.Types.Table.Types.Row.Types.Cell;

namespace QuadaRo.MarketData.Stubs
{
    public sealed class DataCell
    {
        public static readonly DateTime CalEpoch = new DateTime(1899, 12, 30);

        public DataCell(uint field, char kind, string text)
        {
            Field = field;
            Kind = kind;
            Text = text;
        }

        public uint Field { get; private set; }
        public char Kind { get; private set; }
        public string Text { get; private set; }

        /// <summary>The value as a number, for comparisons (dates as CAL days).</summary>
        public decimal Number
        {
            get
            {
                switch (Kind)
                {
                    case 'D': return (decimal)(Date - CalEpoch).TotalDays;
                    case 'T': return (decimal)TimeSpan.Parse(Text, CultureInfo.InvariantCulture).TotalSeconds;
                    default: return decimal.Parse(Text, NumberStyles.Float, CultureInfo.InvariantCulture);
                }
            }
        }

        public DateTime Date
        {
            get { return DateTime.ParseExact(Text, "yyyy-MM-dd", CultureInfo.InvariantCulture); }
        }

        public static DataCell Parse(string token)
        {
            var eq = token.IndexOf('=');
            var colon = token.IndexOf(':', eq);
            if (eq < 0 || colon != eq + 2)
                throw new FormatException("Bad cell '" + token + "': expected field=kind:value");
            return new DataCell(uint.Parse(token.Substring(0, eq).Trim(), CultureInfo.InvariantCulture), token[eq + 1], token.Substring(colon + 1));
        }

        public Cell ToCell()
        {
            var cell = new Cell { FieldId = Field };
            switch (Kind)
            {
                case 's': cell.StringValue = Text; break;
                case 'w':
                    cell.BytesValue = ByteString.CopyFrom(Encoding.Unicode.GetBytes(Text + "\0"));
                    cell.FieldType = FieldType.WSTRING;
                    break;
                case 'b':
                    cell.BytesValue = ByteString.CopyFrom(Convert.FromHexString(Text));
                    cell.FieldType = FieldType.STREAM;
                    break;
                case 'u': cell.UnsignedValue = uint.Parse(Text, CultureInfo.InvariantCulture); break;
                case 'i': cell.SignedValue = int.Parse(Text, CultureInfo.InvariantCulture); break;
                case 'l': cell.Unsigned64Value = ulong.Parse(Text, CultureInfo.InvariantCulture); break;
                case 'd': cell.DoubleValue = double.Parse(Text, CultureInfo.InvariantCulture); break;
                case 'f': cell.FloatValue = float.Parse(Text, CultureInfo.InvariantCulture); break;
                case 'p':
                    var price = decimal.Parse(Text, CultureInfo.InvariantCulture);
                    var decimals = Text.Contains('.') ? Text.Length - Text.IndexOf('.') - 1 : 0;
                    for (int i = 0; i < decimals; i++) price *= 10;
                    cell.PriceValue = new Cell.Types.Price { Value = (long)price, PriceType = (uint)decimals };
                    break;
                case 'D':
                    cell.UnsignedValue = (uint)Number;
                    cell.FieldType = FieldType.DATE;
                    break;
                case 'T': cell.UnsignedValue = (uint)Number; break;
                default: throw new FormatException("Unknown value kind '" + Kind + "' of field " + Field);
            }
            return cell;
        }
    }

    public sealed class DataRow
    {
        public readonly Dictionary<uint, DataCell> Cells = new Dictionary<uint, DataCell>();
        public readonly Dictionary<string, string> Attributes = new Dictionary<string, string>();

        public string Text(uint field)
        {
            DataCell cell;
            return Cells.TryGetValue(field, out cell) ? cell.Text : null;
        }

        /// <summary>Sets the cells of a "field=kind:value|..." line; returns the fields it set.</summary>
        public List<uint> Set(string line)
        {
            var set = new List<uint>();
            foreach (var token in line.Split('|').Select(t => t.Trim()).Where(t => t.Length > 0))
            {
                var eq = token.IndexOf('=');
                if (eq > 0 && !char.IsDigit(token[0]))
                {
                    Attributes[token.Substring(0, eq)] = token.Substring(eq + 1);
                    continue;
                }
                var cell = DataCell.Parse(token);
                Cells[cell.Field] = cell;
                set.Add(cell.Field);
            }
            return set;
        }
    }

    public static class CalData
    {
        public static Dictionary<string, List<DataRow>> Load(string path)
        {
            var tables = new Dictionary<string, List<DataRow>>(StringComparer.OrdinalIgnoreCase);
            List<DataRow> table = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("["))
                {
                    var name = line.Trim('[', ']');
                    if (!tables.TryGetValue(name, out table))
                        tables[name] = table = new List<DataRow>();
                    continue;
                }
                if (table == null) throw new FormatException("Row before any [TABLE]: " + line);
                var row = new DataRow();
                row.Set(line);
                table.Add(row);
            }
            return tables;
        }
    }
}
