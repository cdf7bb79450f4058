/*
 * Declares a disposable provider of full quotes, as a list or as streams of whole quotes or of
 * field-name dictionaries, plus symbol search and bars of any Bar type.
 */
using System;
using System.Collections.Generic;

namespace QuadaRo.MarketData.Common
{
    public interface IMarketDataProvider2 : IDisposable
    {
        IList<FullQuote> GetFullQuote(params string[] symbols);
        IObservable<FullQuote> GetFullQuoteStream(params string[] symbols);
        IObservable<Dictionary<string, object>> GetFullQuoteChangeStream(params string[] symbols);
        IEnumerable<Symbol> SearchSymbols(string searchString);
        IObservable<T> GetBars<T>(string symbol, BarQueryCriteria criteria) where T : Bar, new();
    }
}
