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
        private IEnumerable<Block> AnswerChart(Query q, out Subscription subscription)
        {
            subscription = null;
            return new[] { ErrorBlock(ExtendedTransactionStatus.EX_INVALID_QUERY) };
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
