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

        private IEnumerable<Block> AnswerLevel2(Query q, out Subscription subscription)
        {
            subscription = null;
            return new[] { ErrorBlock(ExtendedTransactionStatus.EX_INVALID_QUERY) };
        }

        private IEnumerable<Block> AnswerSymbolList(Query q, out Subscription subscription)
        {
            subscription = null;
            return new[] { ErrorBlock(ExtendedTransactionStatus.EX_INVALID_QUERY) };
        }

        private IEnumerable<Block> AnswerOther(Query q, out Subscription subscription)
        {
            subscription = null;
            return new[] { ErrorBlock(ExtendedTransactionStatus.EX_INVALID_QUERY) };
        }
    }
}
