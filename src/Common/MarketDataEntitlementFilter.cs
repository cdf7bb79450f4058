/*
 * Wraps another market data provider and withholds data for symbols whose exchange is not granted
 * real-time level-one access by the entitlement string. Each request first fetches full quotes
 * from the inner provider to learn each symbol's exchange, then judges that exchange with
 * ExchangeEntitlements. Quote requests and streams return stub entries carrying a "NOT ENTITLED"
 * error in place of denied data. Bar requests throw before the inner call is made. Symbol search
 * passes through unchecked, and disposing the filter disposes the inner provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuadaRo.MarketData.Common.Exceptions;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using System.Collections;

namespace QuadaRo.MarketData.Common
{
    public class MarketDataEntitlementFilter : IMarketDataProvider2, IDisposable
    {
        #region Private Members

        /// <summary>
        /// Provider that supplies all data and all quotes used for the entitlement decisions; this
        /// filter owns it, since Dispose disposes it.
        /// </summary>
        private IMarketDataProvider2 _innerMdp;

        /// <summary>
        /// Raw entitlement string, reparsed on every check; a null or empty value makes every
        /// lookup return Level1DataAccess.None.
        /// </summary>
        private string _entitlementString;

        #endregion

        /// <summary>
        /// Receives one message for each quote that GetFullQuote replaces because of a failed
        /// entitlement; the streams and bar calls publish nothing here.
        /// </summary>
        public Subject<string> DebugMessages { get; private set; }

        #region Constructors

        public MarketDataEntitlementFilter(IMarketDataProvider2 innerMdp, string entitlementString)
        {
            if (innerMdp == null)
                throw new ArgumentNullException();
            _innerMdp = innerMdp;
            _entitlementString = entitlementString;
            DebugMessages = new Subject<string>();
        }

        #endregion

        #region IMarketDataProvider methods

        /// <summary>
        /// Quotes that already carry an error pass through unchanged, and the rest keep their data
        /// only if their exchange is entitled. Otherwise a stub holding just Symbol, Exchange and
        /// the error replaces the quote. ToList forces the checks, and the debug messages, to
        /// happen during this call.
        /// </summary>
        public IList<FullQuote> GetFullQuote(params string[] symbols)
        {
            return _innerMdp.GetFullQuote(symbols)
                .Select(fq =>
                        	{
                        		if (fq.Error != null)
                        			return fq;
                        		if (HasExchangeEntitlement(fq.ExchangeID))
                        			return fq;
                        		DebugMessages.OnNext(string.Format("Exchange Entitlment Failure. Symbol:{0},ExchangeID:{1},CurrentEntitlementString:{2}", 
                        			fq.Symbol, fq.ExchangeID, _entitlementString));
                        		return new FullQuote {Symbol = fq.Symbol, Error = "NOT ENTITLED", Exchange = fq.Exchange};
                        	}
                ).ToList();
        }

        /// <summary>
        /// Emits quotes in three phases through Concat: one error quote per symbol the inner
        /// provider rejected, then one stub per denied symbol, then the inner stream for entitled
        /// symbols only. The inner stream is requested now, when ToArray runs, but Concat
        /// subscribes to it only after the two stub sequences complete.
        /// </summary>
        public IObservable<FullQuote> GetFullQuoteStream(params string[] symbols)
        {
            var symbolInfo = GetSymbolInfo(symbols);

            return Observable.Concat(new[]
                                         {
                                             // first map errors
                                             symbolInfo
                                                .Where(s => s.Error != null)
                                                .Select(s => new FullQuote{Symbol = s.Symbol, Error = s.Error})
                                                .ToObservable(),

                                             // next, add a dummy with the not entitled error for each symbol that doesn't have the exchange entitlement
                                             symbolInfo
                                                 .Where(s => s.Error == null && !s.IsEntitled)
                                                 .Select(s => new FullQuote { Symbol = s.Symbol, Error = "NOT ENTITLED", Exchange = s.Exchange })
                                                 .ToObservable(),

                                             // finally, stream the quotes for all entitled symbols
                                             _innerMdp.GetFullQuoteStream(symbolInfo
                                                 .Where(s => s.Error == null && s.IsEntitled)
                                                 .Select(s => s.Symbol)
                                                 .ToArray())
                                         });
        }

        /// <summary>
        /// Uses the same three-phase scheme as GetFullQuoteStream, but each item is a dictionary;
        /// the error and stub dictionaries both carry the Symbol, Error and Exchange keys.
        /// </summary>
        public IObservable<Dictionary<string, object>> GetFullQuoteChangeStream(params string[] symbols)
        {
            var symbolInfo = GetSymbolInfo(symbols);

            return Observable.Concat(new[]
                                         {
                                             // first map errors
                                             symbolInfo
                                                .Where(s => s.Error != null)
                                                .Select(s => new Dictionary<string, object>()
                                                                 {
                                                                     {"Symbol", s.Symbol},
                                                                     {"Error", s.Error},
                                                                     {"Exchange", s.Exchange}
                                                                 })
                                                .ToObservable(),

                                             // next, add a dummy with the not entitled error for each symbol that doesn't have the exchange entitlement
                                             symbolInfo
                                                 .Where(s => s.Error == null && !s.IsEntitled)
                                                 .Select(s => new Dictionary<string, object>()
                                                              {
                                                                 {"Symbol", s.Symbol},
                                                                 {"Error", "NOT ENTITLED"},
                                                                 {"Exchange", s.Exchange}
                                                              })
                                                 .ToObservable(),

                                             // finally, stream the quotes for all entitled symbols
                                             _innerMdp.GetFullQuoteChangeStream(symbolInfo
                                                 .Where(s => s.Error == null && s.IsEntitled)
                                                 .Select(s => s.Symbol)
                                                 .ToArray())
                                         });
        }

        /// <summary>
        /// Search results are not filtered by entitlement.
        /// </summary>
        public IEnumerable<Symbol> SearchSymbols(string searchString)
        {
            return _innerMdp.SearchSymbols(searchString);
        }

        /// <summary>
        /// The tick and intraday overloads only build a BarQueryCriteria and funnel into
        /// GetBars&lt;T&gt;, so every one of them gets the same entitlement check.
        /// </summary>
        public IObservable<TickBar> GetTickBars(string symbol, int qty, DateTime startDate, DateTime? endDate)
        {
            return GetBars<TickBar>(symbol, new BarQueryCriteria(qty , ChartResolutionUnit.Tick , ChartType.Default, null, 0, startDate, endDate));
        }

        public IObservable<TickBar> GetTickBars(string symbol, int qty, int barsBack, DateTime? lastDate = null)
        {
            return GetBars<TickBar>(symbol, new BarQueryCriteria(qty, ChartResolutionUnit.Tick, ChartType.Default,
                null, barsBack, null, lastDate));
        }

        public IObservable<IntradayBar> GetBars(string symbol, int size, string unit, DateTime startDate, DateTime? endDate)
        {
            // Enum.Parse matches unit against the ChartResolutionUnit names ignoring case, and
            // throws ArgumentException for an unknown name before any quote is fetched.
            return GetBars<IntradayBar>(symbol, new BarQueryCriteria(size, (ChartResolutionUnit)Enum.Parse(typeof(ChartResolutionUnit), unit, true), ChartType.Default, null, 0, startDate, endDate));
        }

        public IObservable<IntradayBar> GetBars(string symbol, int size, string unit, int barsBack, DateTime? lastDate = null)
        {
            return GetBars<IntradayBar>(symbol, new BarQueryCriteria(size, (ChartResolutionUnit)Enum.Parse(typeof(ChartResolutionUnit), unit, true), ChartType.Default,
                null, barsBack, null, lastDate));
        }

        public IObservable<T> GetBars<T>(string symbol, BarQueryCriteria criteria) where T : Bar, new()
        {                                                                     
            // The inner call sits in a closure so it runs only after the check passes. A denied
            // symbol makes this call itself throw, rather than putting an error on the returned
            // observable.
            return WrapCallWithExchangeEntitlementCheck(symbol, () => _innerMdp.GetBars<T>(symbol, criteria));
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Fetches one quote for symbol and throws InvalidInstrumentException when the inner
        /// provider reports an error. It throws ExchangeEntitlementException, carrying the exchange
        /// id, when access is not real-time. First throws InvalidOperationException if the inner
        /// provider returns no quotes.
        /// </summary>
        private TResult WrapCallWithExchangeEntitlementCheck<TResult>(string symbol, Func<TResult> wrappedFunction)
        {
            var symbolInfo = GetSymbolInfo(new []{symbol}).First();

            if (symbolInfo.Error != null)
            {
                throw new InvalidInstrumentException(symbolInfo.Symbol, symbolInfo.Error);
            }

            if (symbolInfo.Error == null && !symbolInfo.IsEntitled)
            {
                throw new ExchangeEntitlementException("NOT ENTITLED", symbolInfo.ExchangeID);
            }

            // if we've made it this far, we can call the closure that represents the wrapped method
            return wrappedFunction();
        }

        private bool HasExchangeEntitlement(string symbol)
        {
            // Single requires the inner provider to return exactly one quote, and throws
            // otherwise.
            var fq = _innerMdp.GetFullQuote(symbol).Single();

            return HasExchangeEntitlement(fq.ExchangeID);
        }

        /// <summary>
        /// Only RealTime counts as entitled; any other level, or an exchange missing from the
        /// string, is denied.
        /// </summary>
        private bool HasExchangeEntitlement(uint exchangeId)
        {
            ExchangeEntitlements ee = new ExchangeEntitlements(_entitlementString);
            return (ee.GetExchangeDataAccessLevel(exchangeId) == Level1DataAccess.RealTime);
        }

        private IEnumerable<SymbolInfo> GetSymbolInfo(string[] symbols)
        {
            // The inner quotes are fetched once here, but the projection is lazy, so each
            // enumeration of the result reruns the entitlement checks and creates new SymbolInfo
            // objects.
            return _innerMdp.GetFullQuote(symbols)
                    .Select(q => new SymbolInfo
                                                 {
                                                     Symbol = q.Symbol,
                                                     ExchangeID = q.ExchangeID,
                                                     Exchange = q.Exchange,
                                                     IsEntitled = HasExchangeEntitlement(q.ExchangeID),
                                                     Error = q.Error
                                                 });
        }

        #endregion
        
        #region Nested Types

        /// <summary>
        /// Per-symbol snapshot holding the quote's identity, exchange and error plus the computed
        /// entitlement.
        /// </summary>
        private class SymbolInfo
        {
            public string Symbol{ get; set; }
            public uint ExchangeID { get; set; }
            public string Exchange { get; set; }
            public bool IsEntitled{ get; set; }
            public string Error{ get; set; }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the inner provider is released, and only when disposing is true; nothing happens
        /// when disposing is false.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _innerMdp.Dispose();
            }
        }
        #endregion
    }
}
