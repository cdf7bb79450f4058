/*
 * Declares the provider contracts for level II books and data, quotes, trading sessions, symbol
 * lookup, symbol lists and hot lists, scans, news and fundamentals. Symbol lists and scan results
 * come back as IQueryable, so callers can add further query operators before enumerating. Level II
 * data and hot lists arrive as IObservable streams, and the other lookups return lists,
 * enumerables or single objects. Lookups that depend on language or market take a CultureInfo and
 * a RegionInfo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace QuadaRo.MarketData.Common.Interfaces
{
    public interface ILevel2DataProvider
    {
        IList<ECNBook> ECNBooks { get; }
        IObservable<Level2Data> GetLevel2Data(Level2DataQueryCriteria criteria);
    }

    public interface IQuoteDataProvider
    {
        IList<Quote> GetQuote(QuoteQueryCriteria quoteCriteria, params string[] symbols);
    }

    public interface ITradingSessionDataProvider
    {
        Sessions GetTradingSessions(string symbol);
    }

    public interface ISymbolDataProvider
    {
        IEnumerable<Symbol> SymbolLookup(string searchString, SymbolLookupCriteria criteria, CultureInfo culture, RegionInfo region);
        IEnumerable<SymbolDyn> SymbolLookupDyn(string searchString, SymbolLookupCriteria criteria, CultureInfo culture, RegionInfo region);
        Symbol GetSymbol(string symbol);
    }

    public interface ISymbolListProvider
    {
        IQueryable<SymbolList> GetAllSymbolLists();
        IQueryable<SymbolList> GetAllSymbolLists(SymbolListType listType, CultureInfo culture, RegionInfo region);
        IQueryable<SymbolDescriptor> GetSymbols(string listId);
        IQueryable<SymbolDescriptor> GetSymbols(string listId, CultureInfo culture);
        IObservable<IList<FullQuote>> GetHotList(string listId, HotlistFilterDefinition filterDefinition);
        /// <summary>
        /// count defaults to 25 and culture to null, so GetHotList(id) resolves to this overload;
        /// the overload with a HotlistFilterDefinition takes neither count nor culture.
        /// </summary>
        IObservable<IList<FullQuote>> GetHotList(string listId, int count = 25, CultureInfo culture = null);
    }

    public interface ISymbolScanner
    {
        IQueryable<SymbolScanResult> ScanSymbols(ScanDefinition scanDefinition);
        IQueryable<SymbolScanExtendedResult> Scan(ScanDefinition scanDefinition);
    }

    public interface INewsProvider
    {
        IEnumerable<NewsHeadline> GetHeadlines(NewsQueryCriteria criteria);
        NewsStory GetStory(string storyid);
    }

    public interface IFundamentalsProvider
    {
        IEnumerable<FundamentalField> GetAllFields(CultureInfo culture, RegionInfo region);
        IEnumerable<FundamentalRecord> GetFundamentalRecords(string symbol, IEnumerable<FundamentalField> fields, FundamentalQueryCriteria criteria);
    }
}
