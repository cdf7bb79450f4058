// Part of the CAL server stand-in (see CalServerStandIn.cs): bars, level II and symbol lists.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuadaRo.MarketData.Interop.CAL;
using Block = QuadaRo.MarketData.Interop.CAL.DataGroup.Types.Block;

namespace QuadaRo.MarketData.Stubs
{
    public sealed partial class CalServerStandIn
    {
        /// <summary>
        /// CHART(type,...): the bars of the symbol in the table named by the chart type, from the
        /// start date (276) or the bars (275) or days (274) back, up to the last date (228).
        /// </summary>
        private IEnumerable<Block> AnswerChart(Query q, out Subscription subscription)
        {
            subscription = null;
            var symbol = q.Param(31);
            if (!Rows("SYMBOL_DATA").Any(r => Same(r.Text(31), symbol)))
                return new[] { ErrorBlock(ExtendedTransactionStatus.EX_INVALID_SYMBOL) };

            Func<DataRow, bool> ofSymbol = r => Same(r.Text(31), symbol);
            var table = Rows(q.Chart);
            var fields = table.SelectMany(r => r.Cells.Keys).Where(f => f != 31).Distinct().OrderBy(f => f).ToList();
            var bars = table.Where(ofSymbol).OrderBy(r => r.Cells[421].Number).ThenBy(r => r.Cells[422].Number).ToList();
            if (q.Param(276) != null)
                bars = bars.Where(b => b.Cells[421].Number >= ChartDay(q.Param(276))).ToList();
            if (q.Param(228) != null)
                bars = bars.Where(b => b.Cells[421].Number <= ChartDay(q.Param(228))).ToList();
            if (q.Param(275) != null)
                bars = bars.Skip(Math.Max(0, bars.Count - int.Parse(q.Param(275), CultureInfo.InvariantCulture))).ToList();
            if (q.Param(274) != null && bars.Count > 0)
            {
                var from = bars.Last().Cells[421].Number - int.Parse(q.Param(274), CultureInfo.InvariantCulture);
                bars = bars.Where(b => b.Cells[421].Number > from).ToList();
            }

            subscription = new Subscription(q.Chart, ofSymbol, fields);
            return HistoryBlocks(bars.Select(b => Project(b, fields)).ToList());
        }

        private static decimal ChartDay(string date)
        {
            return (decimal)(DateTime.ParseExact(date, "MM/dd/yyyy", CultureInfo.InvariantCulture) - DataCell.CalEpoch).TotalDays;
        }

        /// <summary>The symbol's orders as history blocks; AddRow brings the real-time ones.</summary>
        private IEnumerable<Block> AnswerLevel2(Query q, out Subscription subscription)
        {
            var symbol = q.Param(31);
            Func<DataRow, bool> ofSymbol = r => Same(r.Text(31), symbol);
            subscription = new Subscription("NASDAQ_LEVELII", ofSymbol, q.Fields);
            return HistoryBlocks(Rows("NASDAQ_LEVELII").Where(ofSymbol).Select(r => Project(r, q.Fields)).ToList());
        }

        /// <summary>
        /// SYMBOL_LIST: the lists themselves (asked with 418), a hot list (633, the scan operator),
        /// the members of a list (359), or the symbols a search or lookup matches.
        /// </summary>
        private IEnumerable<Block> AnswerSymbolList(Query q, out Subscription subscription)
        {
            subscription = null;
            if (q.Fields.Contains(418))
                return new[] { MakeBlock(TransactionStatus.Done, Select("SYMBOL_LISTS", q).Select(r => Project(r, q.Fields))) };

            if (q.Param(633) != null)
            {
                var members = Members(q.Param(632));
                Func<IEnumerable<Block>> hotList = () =>
                {
                    var kept = members.Where(m => q.Param(631) == null || Keeps(q.Param(631), ScanValues(m.Text(31)), null));
                    var top = int.Parse(q.Param(630), CultureInfo.InvariantCulture);
                    return new[] { MakeBlock(TransactionStatus.Done, kept.Take(top).Select(r => Project(r, q.Fields))) };
                };
                subscription = new Subscription("SYMBOL_DATA", members.Contains, q.Fields, hotList);
                return hotList();
            }

            var rows = q.Param(359) != null ? Members(q.Param(359)) : Select("SYMBOL_DATA", q, LookupMatch(q));
            subscription = new Subscription("SYMBOL_DATA", rows.Contains, q.Fields);
            return new[] { MakeBlock(TransactionStatus.Done, rows.Select(r => Project(r, q.Fields)), true) };
        }

        /// <summary>A symbol matches when it starts with the text (the whole symbol with 258="1"), a description when it starts with the text.</summary>
        private static Func<uint, string, DataRow, bool> LookupMatch(Query q)
        {
            var exact = q.Param(258) == "1";
            return (field, value, row) =>
            {
                var text = row.Text(field);
                if (text == null) return false;
                switch (field)
                {
                    case 31:
                    case 641:
                        return exact ? text == value : text.StartsWith(value, StringComparison.Ordinal);
                    case 62:
                        return text.StartsWith(value, StringComparison.OrdinalIgnoreCase);
                    default:
                        return Same(text, value);
                }
            };
        }

        /// <summary>The SYMBOL_DATA rows of the symbols a list names in its "members" attribute.</summary>
        private List<DataRow> Members(string listId)
        {
            var list = Rows("SYMBOL_LISTS").FirstOrDefault(r => Same(r.Text(359), listId ?? ""));
            string members;
            if (list == null || !list.Attributes.TryGetValue("members", out members))
                return new List<DataRow>();
            return members.Split(',')
                .Select(m => Rows("SYMBOL_DATA").FirstOrDefault(r => r.Text(31) == m.Trim()))
                .Where(r => r != null).ToList();
        }
    }
}
