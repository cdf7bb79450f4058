/*
 * Turns a block-based CAL connection into quotes, bars, level 2 book entries, trading sessions and
 * symbol search results, mostly exposed as Rx observables. Each request builds a query, passes it
 * to Connection.StartTransaction, and converts the returned Block sequence into typed objects or
 * field dictionaries. A few pieces of state are shared across requests: the default timeout set at
 * construction, an optional RealTimeStreamSampleRate that thins real-time updates after the first
 * one, a fallback Culture, a process-wide MemoryCache of exchange UTC offsets, and a static ECN
 * book list that is loaded once. Bar requests first resolve the exchange UTC offset, from the
 * cache or by a query, and only then build the bar query with it. Dispose closes the connection
 * only when this class created it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading;
using log4net;
using System.Runtime.Caching;
using QuadaRo.MarketData.Common;
using QuadaRo.MarketData.Common.Exceptions;
using QuadaRo.MarketData.Common.Interfaces;
using QuadaRo.MarketData.Common.Metrics;
using QuadaRo.MarketData.Interop.CAL;
using static QuadaRo.MarketData.Interop.CAL.DataGroup;
using static QuadaRo.MarketData.Interop.CAL.DataGroup.Types;
using QuadaRo.MarketData.Interop.CAL.Extensions;
using QuadaRo.MarketData.Interop.CAL.News;
using System.Linq.Expressions;
using System.Data;

namespace QuadaRo.MarketData.Interop
{
    /// <summary>
    /// Implements several provider interfaces over one ICalConnection, so every request made
    /// through an instance goes through the same connection.
    /// </summary>
    public class CALMarketDataProvider
        : IMarketDataProvider2, IDisposable, ILevel2DataProvider, IQuoteDataProvider, ITradingSessionDataProvider
    {
        /// <summary>
        /// Set only by the username/password constructor. Dispose checks it so that an injected
        /// connection is left open for its owner to close.
        /// </summary>
        private readonly bool calConnectionCreatedInternally;
        /// <summary>
        /// Filled in by Initialize. It is passed to TimeoutFirst on the quote and level 2 streams,
        /// and it bounds the single-block lookups for exchange offsets, trading sessions and ECN
        /// books.
        /// </summary>
        private TimeSpan defaultTimeout;

        /// <summary>
        /// True for a block that has no error and whose extracted bar status is RealTime.
        /// GetThrottledIntradayBarBlockStream uses it to split live blocks from history blocks.
        /// </summary>
        public static readonly Predicate<Block> IsRealTimeBlock = b => !b.HasError() && b.ExtractBarStatus() == BarStatus.RealTime;

        /// <summary>
        /// The chained constructor does not receive timeoutSeconds, so its Initialize call sets the
        /// 15 second default. The Initialize call below then applies the requested value.
        /// </summary>
        public CALMarketDataProvider(string username, string password, bool enablePerformanceCounters = false, int? timeoutSeconds = null)
            : this(new CALConnection(username, password, enablePerformanceCounters), enablePerformanceCounters)
        {
            Initialize(timeoutSeconds);
            // Assigned after the chained constructor has finished, so that Dispose will close the
            // connection this constructor created.
            calConnectionCreatedInternally = true;
        }

        public CALMarketDataProvider(ICalConnection connection, bool enablePerformanceCounters = false, int? timeoutSeconds = null)
        {
            // Must be assigned before EnablePerformanceCounters is set, because that setter
            // forwards to Connection.
            Connection = connection;
            Initialize(timeoutSeconds);
            EnablePerformanceCounters = enablePerformanceCounters;
        }

        private void Initialize(int? timeoutSeconds = null)
        {
            // A null, zero or negative value compares false and falls back to 15 seconds. For
            // example, 30 gives 30 s, while -5 or null gives 15 s.
            defaultTimeout = TimeSpan.FromSeconds((timeoutSeconds > 0 ? timeoutSeconds.Value : 15));
        }

        public ICalConnection Connection
        {
            get;
            private set;
        }

        /// <summary>
        /// Null forwards every real-time update. Otherwise it is a window in milliseconds: the
        /// first update passes at once, and later ones are cut to the last per window for quotes,
        /// coalesced for change dictionaries, or sampled for intraday bars.
        /// </summary>
        public int? RealTimeStreamSampleRate
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the culture.
        /// </summary>
        /// <value>
        /// The culture.
        /// </value>
        public CultureInfo Culture
        {
            // Used as the culture of the default advise query when no quote criteria are given, as
            // the fallback in GetCulture, and by SearchSymbols.
            get;
            set;
        }

        public bool EnablePerformanceCounters
        {
            // Has no backing field of its own; reads and writes go straight to Connection.
            get { return Connection.EnablePerformanceCounters; }
            set { Connection.EnablePerformanceCounters = value; }
        }

        /// <summary>
        /// Passed to BarChartExtensions.GetBars each time a bar block is parsed.
        /// </summary>
        public bool ContinueOnInvalidBars { get; set; }

        public IList<FullQuote> GetFullQuote(params string[] symbols)
        {
            // A null criteria value makes GetSingleQuoteStream build the default advise query with
            // the provider Culture.
            return GetFullQuote(null, symbols);
        }

        public IList<FullQuote> GetFullQuote(QuoteCriteria quoteCriteria, params string[] symbols)
        {
            // Wraps the public QuoteCriteria in a QuoteQueryCriteria only when one is given; null
            // passes through unchanged.
            return GetQuoteImpl<FullQuote>(quoteCriteria != null ? QuoteQueryCriteria.Create(quoteCriteria) : null, symbols);
        }

        public IObservable<FullQuote> GetFullQuoteStream(params string[] symbols)
        {
            return GetFullQuoteStream(null, symbols);
        }

        public IObservable<FullQuote> GetFullQuoteStream(QuoteCriteria quoteCriteria, params string[] symbols)
        {
            // One stream per symbol is collected here and merged at the end.
            var observables = new List<IObservable<FullQuote>>();
            // An empty array is rejected the same way as null. Unlike GetQuoteImpl, entries are
            // neither trimmed nor filtered for null or blank values.
            if (symbols == null || !symbols.Any()) throw new ArgumentNullException("symbols");
            var criteria = quoteCriteria != null ? QuoteQueryCriteria.Create(quoteCriteria) : null;
            // The stopwatch starts when this method is called, before any subscription, and the
            // per-symbol Do callbacks below share it.
            var start = Stopwatch.StartNew();
            foreach (var symbol in symbols)
            {
                // Declared inside the loop, so each symbol's Do callback has its own flag and
                // records the metric only for that symbol's first quote.
                var receivedFirstQuote = false;

                // Passes returnQuoteOnError as false, so a failure or first-block timeout for a
                // symbol ends the merged stream with an error instead of producing an error quote.
                var stream = GetSingleQuoteStream<FullQuote>(symbol, false, criteria)
                    .Do(x =>
                            {
                                if (receivedFirstQuote) return;
                                receivedFirstQuote = true;
                                TsMetrics.Timer<CalMarketDataProviderMetrics>(t => t.QuoteTimeToFirstBlock, (int)start.ElapsedMilliseconds);
                                start.Stop();
                            });

                if (RealTimeStreamSampleRate != null)
                {
                    // The first quote is forwarded at once. Each later quote waits for its buffer
                    // window, empty windows are dropped, and only the last quote of each window is
                    // emitted. With a rate of 500, quotes arriving 100, 200 and 350 ms into a
                    // window produce a single emission at the end of that window.
                    var updateStreamFirstBlock = stream.Take( 1 );
                    var updateStreamRest = stream.Skip( 1 )
                        .Buffer( TimeSpan.FromMilliseconds( RealTimeStreamSampleRate.Value ) )
                        .Where( x => x.Count > 0 )
                        .Select( qs => qs.Last() );

                    observables.Add(Observable.Merge(updateStreamFirstBlock, updateStreamRest));
                }
                else
                {
                    observables.Add(stream);
                }
            }

            // Subscription work, which is where the transactions start, runs on the thread pool
            // rather than on the caller's thread.
            return Observable.Merge(observables).SubscribeOn(Scheduler.ThreadPool);
        }

        /// <summary>
        /// Gets the quote live mode.
        /// </summary>
        /// <param name="quoteCriteria">Custom quote options</param>
        /// <param name="symbols">Symbols to fetch full quotes for</param>
        /// <returns>Return full quote object with pricing and statistical information</returns>
        public IList<Quote> GetQuote(QuoteQueryCriteria quoteCriteria, params string[] symbols)
        {
            // The QueryCriteria is used as given; a null value selects the default culture-based
            // query.
            return GetQuoteImpl<Quote>(quoteCriteria, symbols);
        }

        private List<string> GetValidSymbols(IEnumerable<string> symbols)
        {
            // Only a null array throws. Null entries inside the array are filtered out below.
            if (symbols == null) throw new ArgumentNullException("symbols");
            // Drops null entries, trims the rest, then drops empty results; duplicates are kept.
            // For example, {" ibm ", null, ""} becomes {"ibm"}.
            return symbols.Where(s => s != null).Select(s => s.Trim()).Where(symbol => !string.IsNullOrEmpty(symbol)).ToList();
        }

        /// <summary>
        /// Blocks until every valid symbol has produced one quote. Because returnQuoteOnError is
        /// true, a failed or timed-out symbol appears as a quote with Error set rather than as an
        /// exception. SelectMany merges the per-symbol streams, so results follow arrival order,
        /// not input order. If no symbol is valid, the result is an empty list.
        /// </summary>
        private IList<T> GetQuoteImpl<T>(QuoteQueryCriteria criteria, params string[] symbols) where T : BaseQuote, new()
        {
            var returnSymbols = GetValidSymbols(symbols);
            // Logs the raw symbols as passed in, not the cleaned list.
            logger.Debug(criteria == null
                            ? string.Format("GetFullQuote({0}) criteria = NULL", String.Join(",", symbols))
                            : string.Format("GetFullQuote({0}) customerID: {1}", String.Join(",", symbols), criteria.CustomerId));

            try
            {
                // ToEnumerable followed by ToList subscribes and waits for every per-symbol
                // Take(1) stream to complete.
                var result = returnSymbols.ToObservable()
                    .SelectMany(symbol => GetSingleQuoteStream<T>(symbol, true, criteria).Take(1))
                    .ToEnumerable()
                    .ToList()
                    ;
                return result;
            }
            catch (Exception ex)
            {
                // Exceptions are logged at debug level, and the bare throw rethrows them with
                // their original stack.
                logger.Debug(string.Format("GetFullQuote() exception: {0}", ex.Message));
                throw;
            }
        }

        /// <summary>
        /// A callback-based variant: it subscribes each symbol separately and waits on an event
        /// instead of enumerating the merged stream. Per-symbol errors are ignored by the empty
        /// error handler, so only the overall wait can fail.
        /// </summary>
        private IList<T> GetQuoteImpl2<T>(QuoteQueryCriteria criteria, params string[] symbols) where T : BaseQuote, new()
        {
            var result = new List<T>();

            var validSymbols = GetValidSymbols(symbols);
            // Counted after filtering, so ignored null or blank entries do not extend the timeout.
            var totalValidSymbols = validSymbols.Count;

            if (totalValidSymbols > 0)
            {
                // Allows 5 seconds per symbol with a floor of 15 seconds. For example, 2 symbols
                // give 15 s and 4 symbols give 20 s.
                var calculatedTimeout = Math.Max(5 * totalValidSymbols, 15);
                var timeout = TimeSpan.FromSeconds(calculatedTimeout);

                var done = new ManualResetEvent(false);

                // Every subscription is started before the wait below. Results are appended from
                // the Subscribe callbacks as they arrive.
                validSymbols.ForEach((symbol) =>
                {
                    GetSingleQuoteStream<T>(symbol, true, criteria)
                        .Take( 1 )
                        .Subscribe( item =>
                        {
                            result.Add( item );
                            // Signals once the count of quotes reaches the number of symbols. With
                            // a single symbol, it signals on the first quote.
                            if ( totalValidSymbols == 1 || result.Count >= totalValidSymbols )
                            {
                                done.Set(); 
                            }
                        }, 
                        error => { },
                        () =>
                        {
                            // The completion path repeats the same check, so the event is also
                            // raised when a stream completes after the last quote has been added.
                            if ( totalValidSymbols == 1 || result.Count >= totalValidSymbols )
                            {
                                done.Set();
                            }
                        }
                    );
                });

                // Throws only when the wait timed out and no quote at all arrived. If 3 symbols
                // are requested and 2 arrive within 15 s, the method returns those 2 without
                // error.
                if (!done.WaitOne(timeout) && result.Count == 0)
                {
                    var err = string.Format(
                        // This message represents info that can help us diagnose how often we get CAL timeouts and under what circumstances.
                        "CAL timeout in GetFullQuote(): More than {0} elapsed when CAL had only returned {1} out of {2} symbol results. ('{3}')",
                        timeout, result.Count, totalValidSymbols,
                        string.Join(",", validSymbols.ToArray()));

                    logger.Error(err);
                    // The same message is logged as an error and then thrown, so callers and logs
                    // carry identical text.
                    throw new TimeoutException(err);
                }
            }

            return result;
        }

        /// <summary>
        /// Each subscription builds its own advise query and transaction, folds every block into
        /// one quote via ApplyBlock, and emits that quote after each block. The TimeoutFirst and
        /// Catch stages wrap the whole per-subscription stream. With returnQuoteOnError, any error
        /// becomes a single quote carrying the symbol and the error message, after which the stream
        /// completes; otherwise the error is rethrown.
        /// </summary>
        private IObservable<T> GetSingleQuoteStream<T>(string symbol, bool returnQuoteOnError = false, QuoteQueryCriteria quoteCriteria = null) where T : BaseQuote, new()
        {
            return Observable
                .Create<T>(((IObserver<T> o) =>
                                {
                                    // With criteria, the overload that takes the criteria builds
                                    // the query, and the provider Culture is not consulted.
                                    var query = quoteCriteria == null
                                                    ? FullQuoteQuery.BuildAdviseQuery(symbol, Culture)
                                                    : FullQuoteQuery.BuildAdviseQuery(symbol, quoteCriteria);

                                    // Publish().RefCount() shares one subscription to the
                                    // transaction among concurrent subscribers.
                                    // HandleBlockErrors(true) ends the sequence on a block error,
                                    // as noted.
                                    var blocks = Connection.StartTransaction(query)
                                        .Publish()
                                        .RefCount()
                                        .HandleBlockErrors(true); // error terminates sequence

                                    // Created once per subscription and carried across blocks, so
                                    // fields from earlier blocks stay on the quote that later
                                    // blocks update.
                                    var quote = new T { Symbol = symbol };

                                    return blocks.Subscribe(block =>
                                    {
                                        try
                                        {
                                            // The result of ApplyBlock replaces the running quote.
                                            // A failure in ApplyBlock or in the cast is sent as
                                            // OnError, which reaches the Catch stage below.
                                            quote = (T)quote.ApplyBlock(block);
                                            o.OnNext(quote);
                                        }
                                        catch (Exception ex)
                                        {
                                            o.OnError(ex);
                                        }
                                    }, err =>
                                    {
                                        logger.Error(string.Format("Unable to retrieve change stream - {0}", symbol), err);
                                        // The transaction error is logged with the symbol and then
                                        // forwarded, so the Catch stage sees it as well.
                                        o.OnError(err);
                                    }, o.OnCompleted);
                                }))
                .TimeoutFirst(defaultTimeout, symbol)
                .Catch<T, Exception>(err => returnQuoteOnError ? Observable.Return(new T { Symbol = symbol, Error = err.Message }) : Observable.Throw<T>(err));
        }

        public IObservable<Dictionary<string, object>> GetFullQuoteChangeStream(params string[] symbols)
        {
            // Uses no criteria, so GetCulture falls back to the provider Culture or invariant
            // culture, and the customer id is 0.
            return GetFullQuoteChangeStream(null, symbols);
        }

        public IObservable<Dictionary<string, object>> GetFullQuoteChangeStream(QuoteCriteria quoteCriteria, params string[] symbols)
        {
            // An empty array is rejected like null, and entries are not trimmed or filtered.
            if (symbols == null || !symbols.Any()) throw new ArgumentNullException("symbols");

            var results = new List<IObservable<Dictionary<string, object>>>();

            // The culture and customer id are resolved once and reused for every symbol's query.
            var culture = GetCulture(quoteCriteria);
            // Without criteria, the customer id sent in the query is 0.
            var customerId = quoteCriteria != null ? quoteCriteria.CustomerId : 0;

            foreach (var symbol in symbols)
            {
                var currentSymbol = symbol;

                // Publish().RefCount() lets the Take(1) and Skip(1) branches below share one
                // underlying subscription while both are subscribed.
                var next = Connection.StartTransaction(FullQuoteQuery.BuildAdviseQuery(currentSymbol, culture, customerId)).Publish().RefCount().HandleBlockErrors(true);

                // Without a sample rate, every block becomes a dictionary. With one, the first
                // block is emitted at once, and later blocks are buffered per window and coalesced
                // into one dictionary. The final Where, applied to the merged result, drops any
                // dictionary with one key or fewer.
                IObservable<Dictionary<string, object>> stream = RealTimeStreamSampleRate == null
                    ? next.Select(b => b.AsFullQuoteDictionary(currentSymbol))
                    : next.Take(1).Select(b => b.AsFullQuoteDictionary( currentSymbol ) )
                           .Merge( next.Skip(1)
                               .Buffer( TimeSpan.FromMilliseconds( RealTimeStreamSampleRate.Value ) )
                               .Select(b => b.CoalesceToFullQuoteDictionary( currentSymbol ) ) )
                           .Where( x => x.Keys.Count > 1 );

                // Empty dictionaries are removed, calculated quote fields are added, and a
                // first-block timeout is applied. Retry(2) allows two subscriptions in total, so
                // the chain above is resubscribed once after an error. Timeout and block
                // exceptions are then handled per symbol by HandleException.
                stream = stream
                    .Where(x => x.Count > 0)
                    .WithCalculatedQuoteFields()
                    .TimeoutFirst(defaultTimeout)
                    .Retry(2)
                    .HandleException<TimeoutException>( currentSymbol )
                    .HandleException<CALBlockException>( currentSymbol );

                results.Add(stream);
            }

            // Nothing here moves the subscription onto another scheduler, unlike
            // GetFullQuoteStream.
            return Observable.Merge(results);
        }

        /// <summary>
        /// Resolves the culture in order of precedence: the culture on the criteria, then the
        /// provider Culture, then InvariantCulture.
        /// </summary>
        private CultureInfo GetCulture(QuoteCriteria quoteCriteria)
        {
            var culture = CultureInfo.InvariantCulture;

            if (quoteCriteria != null && quoteCriteria.Culture != null)
            {
                culture = quoteCriteria.Culture;
            }
            else if (Culture != null)
            {
                culture = Culture;
            }
            return culture;
        }

        /// <summary>
        /// Builds a one-item stream holding a dictionary with the symbol and a fixed error text, in
        /// the same shape the change stream emits.
        /// </summary>
        private static IObservable<Dictionary<string, object>> StreamComplete(string currentSymbol)
        {
            var dict = new Dictionary<string, object>();
            dict.Add("Symbol", currentSymbol);
            dict.Add("Error", "Stream ended unexpectedly!");

            return Observable.Return(dict);
        }

        /// <summary>
        /// Gets bars for the specified symbol.
        /// </summary>
        /// <param name="symbol">The symbol.</param>
        /// <param name="size">The size.</param>
        /// <param name="unit">The unit.</param>
        /// <param name="startDate">The start date.</param>
        /// <param name="endDate">The end date.</param>
        /// <returns>bar data</returns>
        [Obsolete]
        public IObservable<IntradayBar> GetBars(string symbol, int size, string unit, DateTime startDate, DateTime? endDate)
        {
            // The unit is parsed case-insensitively into ChartResolutionUnit, and an unknown name
            // throws from Enum.Parse. The date range is passed with bars-back set to 0.
            return GetBars<IntradayBar>(
                symbol,
                new BarQueryCriteria(size, (ChartResolutionUnit)Enum.Parse(typeof(ChartResolutionUnit), unit, true), ChartType.Default, null, 0, startDate, endDate, null));
        }

        /// <summary>
        /// Gets the bars.
        /// </summary>
        /// <param name="symbol">The symbol.</param>
        /// <param name="size">The size.</param>
        /// <param name="unit">The unit.</param>
        /// <param name="barsBack">The bars back.</param>
        /// <param name="lastDate">The last date.</param>
        /// <returns>bar data</returns>
        [Obsolete]
        public IObservable<IntradayBar> GetBars(string symbol, int size, string unit, int barsBack, DateTime? lastDate = null)
        {
            // This overload passes a bars-back count and a last date, with no start date.
            return GetBars<IntradayBar>(
                symbol,
                new BarQueryCriteria(size, (ChartResolutionUnit)Enum.Parse(typeof(ChartResolutionUnit), unit, true), ChartType.Default, null, barsBack, null, lastDate, null));
        }

        /// <summary>
        /// Gets the tick bars.
        /// </summary>
        /// <param name="symbol">The symbol.</param>
        /// <param name="qty">Tick qyt or Range.</param>
        /// <param name="startDate">The start date.</param>
        /// <param name="endDate">The end date.</param>
        /// <returns>tick bar data</returns>
        [Obsolete]
        public IObservable<TickBar> GetTickBars(string symbol, int qty, DateTime startDate, DateTime? endDate)
        {
            // The quantity becomes the bar size, and the unit is fixed to Tick.
            return GetBars<TickBar>(symbol, new BarQueryCriteria(qty, ChartResolutionUnit.Tick, ChartType.Default, null, 0, startDate, endDate, null));
        }

        /// <summary>
        /// Gets the tick bars back.
        /// </summary>
        /// <param name="symbol">The symbol.</param>
        /// <param name="qty">Range.</param>
        /// <param name="barsBack">The bars back.</param>
        /// <param name="lastDate">The last date.</param>
        /// <returns>tick bar data</returns>
        [Obsolete]
        public IObservable<TickBar> GetTickBars(string symbol, int qty, int barsBack, DateTime? lastDate = null)
        {
            return GetBars<TickBar>(
                symbol,
                new BarQueryCriteria(
                    qty,
                    ChartResolutionUnit.Tick,
                    ChartType.Default,
                    null,
                    barsBack,
                    null,
                    lastDate,
                    null));
        }

        /// <summary>
        /// Retrieves the bars from the CAL data feed
        /// </summary>
        /// <typeparam name="T">The bar type to retrieve</typeparam>
        /// <param name="symbol">The symbol of the entity</param>
        /// <param name="criteria">The criteria</param>
        /// <returns>A stream of bar objects</returns>
        public IObservable<T> GetBars<T>(string symbol, BarQueryCriteria criteria) where T : Bar, new()
        {
            // The exchange UTC offset must be known before the bar query can be built. A failure
            // of the offset lookup, such as an unknown instrument or a timeout, ends the stream
            // before any bar query starts.
            return GetExchangeUtcOffsetAsync( symbol )
                .SelectMany( (t) => GetBars<T>( symbol, criteria, t ) );
        }

        /// <summary>
        /// Each subscription builds its own CQL query from the criteria, the offset and
        /// criteria.SessionTimes, then parses the blocks into bars on the thread pool.
        /// </summary>
        private IObservable<T> GetBars<T>( string symbol, BarQueryCriteria criteria, TimeSpan utcOffset ) where T : Bar, new()
        {
            return Observable.Create<T>(((IObserver<T> o) =>
            {
                var cqlQuery = BarChartQuery<T>.CqlQuery( criteria, symbol, utcOffset, criteria.SessionTimes );
                IObservable<Block> blocks = Connection.StartTransaction(cqlQuery);

                // throttle intra-day bars
                if (!(typeof(T) == typeof(TickBar)))
                {
                    // Applies to every bar type other than TickBar. It has no effect while
                    // RealTimeStreamSampleRate is null.
                    blocks = GetThrottledIntradayBarBlockStream(blocks);
                }

                return blocks.Subscribe(block =>
                                            {
                                                // An error or offline block ends the stream with a
                                                // CALBlockException carrying the block status. The
                                                // return also skips bar parsing and the
                                                // history-complete check.
                                                if (block.HasError() || block.HasOfflineNotification())
                                                {
                                                    o.OnError(new CALBlockException(block.ErrorMsg(), (TransactionStatus)block.Status,
                                                                                    block.ExtendedStatus));
                                                    return;
                                                }

                                                try
                                                {
                                                    // Read before parsing so that the flag can be put on
                                                    // the last bar of the block.
                                                    var historyPhaseComplete = block.HistoryComplete();
                                                    if (!block.IsEmpty())
                                                    {
                                                        T bar = null;
                                                        bool isLastBarInBlock = false;
                                                        // The enumerator is advanced one step ahead of the
                                                        // bar being emitted, so a bar is known to be the
                                                        // last one in its block before it is sent.
                                                        IEnumerator<T> e = BarChartExtensions.GetBars<T>(block, ContinueOnInvalidBars).GetEnumerator();
                                                        if (e.MoveNext())
                                                        {
                                                            do
                                                            {
                                                                bar = e.Current;
                                                                isLastBarInBlock = !e.MoveNext();
                                                                // EndOfHistory is added only to the last bar of a
                                                                // history-complete block, and only when that bar is
                                                                // not RealTime and has at least one of the bits in
                                                                // the mask set.
                                                                if ((bar.Status & BarStatus.RealTime) == 0 && isLastBarInBlock && historyPhaseComplete &&
                                                                    ((int)bar.Status & 0x0C000004) > 0)
                                                                {
                                                                    bar.Status |= BarStatus.EndOfHistory;
                                                                }

                                                                o.OnNext(bar);
                                                            } while (!isLastBarInBlock);
                                                        }
                                                    }
                                                    else if (historyPhaseComplete)
                                                    {
                                                        // empty history phase block means no history is available, so send eoh marker
                                                        var eohMarkerBar = new T();
                                                        // The marker is a default-constructed bar that
                                                        // carries only the Ghost and EndOfHistory flags.
                                                        eohMarkerBar.Status |= BarStatus.Ghost | BarStatus.EndOfHistory;
                                                        o.OnNext(eohMarkerBar);
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    o.OnError(ex);
                                                }

                                                // The pending and complete states are only logged,
                                                // with the block's message text.
                                                if (block.Pending())
                                                {
                                                    Connection.DebugFormat("History pending: {0}", block.ErrorMsg());
                                                }
                                                if (block.HistoryComplete())
                                                {
                                                    Connection.DebugFormat("History complete: {0}", block.ErrorMsg());
                                                    // The stream completes at the end of history only
                                                    // when an end date was given; without one, it stays
                                                    // open for further blocks.
                                                    if( criteria.EndDate != null )
                                                    {
                                                        o.OnCompleted();
                                                    }
                                                }
                                                
                                            },
                                            o.OnError,
                                            o.OnCompleted);
            }))
            .SubscribeOn( Scheduler.ThreadPool );
        }

        /// <summary>
        /// Deferred, so the cache is checked at subscription time. On a cache miss, the first
        /// SYMBOL_DATA block within defaultTimeout is read and turned into a TimeSpan, which is
        /// then cached. For example, -300 minutes becomes -05:00.
        /// </summary>
        private IObservable<TimeSpan> GetExchangeUtcOffsetAsync( string symbol )
        {
            return Observable.Defer( () =>
            {
                TimeSpan result;
                if (TryGetExchangeUtcOffsetFromCache(symbol, out result))
                {
                    return new[] { result }.ToObservable();
                }

                var query = "REQUEST {0},{1} FROM SYMBOL_DATA WHERE {2}=\"{3}\"";
                // The symbol is trimmed, upper-cased and stripped of double quotes before being
                // placed in the query. The cache key uses the symbol as passed, so " ibm" and
                // "IBM" are cached separately.
                var rawQuery = string.Format(query, (int)CALField.Symbol, (int)CALField.ExchangeTimeZoneMinutesFromGMT, (int)CALField.Symbol, symbol.Trim().ToUpper().Replace("\"", string.Empty));
                var exchangeOffsetMinutes = Connection.StartTransaction(rawQuery)
                    .Timeout(this.defaultTimeout)
                    .Take(1)
                    .Select((block) =>
                    {
                        if (block.HasError() || block.IsEmpty())
                        {
                            Connection.WarnFormat(
                                string.Format(
                                    "Unable to retrieve exchange utc offset minutes '{0}' - error '{1}'",
                                    symbol, block.ErrorMsg()));
                            throw new InvalidInstrumentException(symbol,
                                string.Format("Unable to retrieve exchange utc offset minutes - {0}",
                                    block.ErrorMsg()));
                        }

                        // First throws if the offset cell is missing from the first row. The
                        // synchronous GetExchangeUtcOffset uses 0 in that case instead.
                        var offset = block.TableList[0].RowList[0].CellList
                            .First(c => c.FieldId == (uint)CALField.ExchangeTimeZoneMinutesFromGMT);

                        return TimeSpan.FromMinutes(offset.SignedValue);
                    })
                    .Do(value => SaveUtcOffsetToCache(symbol, value));

                return exchangeOffsetMinutes;
            });
        }

        /// <summary>
        /// The blocking counterpart of GetExchangeUtcOffsetAsync: it uses the same cache and query
        /// but waits with Single.
        /// </summary>
        private TimeSpan GetExchangeUtcOffset(string symbol)
        {
            TimeSpan result;
            if (TryGetExchangeUtcOffsetFromCache(symbol, out result))
            {
                return result;
            }

            var query = "REQUEST {0},{1} FROM SYMBOL_DATA WHERE {2}=\"{3}\"";
            var rawQuery = string.Format(query, (int)CALField.Symbol, (int)CALField.ExchangeTimeZoneMinutesFromGMT, (int)CALField.Symbol, symbol.Trim().ToUpper().Replace("\"", string.Empty));
            // Single throws if the transaction completes without any block, and Timeout raises a
            // TimeoutException once defaultTimeout passes.
            var block = Connection.StartTransaction(rawQuery)
                .Timeout(defaultTimeout)
                .Take(1)
                .Single();

            if (block.HasError() || block.IsEmpty())
            {
                Connection.WarnFormat(
                    string.Format(
                        "Unable to retrieve exchange utc offset minutes '{0}' - error '{1}'",
                        symbol, block.ErrorMsg()));
                throw new InvalidInstrumentException(symbol,
                    string.Format("Unable to retrieve exchange utc offset minutes - {0}",
                        block.ErrorMsg()));
            }

            // Stays 0 when no offset cell is present; if several are present, the last one wins.
            var offsetMinutes = 0;
            foreach (var cell in block.TableList[0].RowList[0].CellList)
            {
                if ((CALField)cell.FieldId == CALField.ExchangeTimeZoneMinutesFromGMT)
                {
                    offsetMinutes = cell.SignedValue;
                }
            }

            result = TimeSpan.FromMinutes(offsetMinutes);
            SaveUtcOffsetToCache(symbol, result);
            return result;
        }

        /// <summary>
        /// MemoryCache.Default is shared across the process, so every provider instance reads and
        /// writes the same cached offsets.
        /// </summary>
        private ObjectCache cache = MemoryCache.Default;
        private string exchangeUtcOffsetCacheKeyPrefix = "CALMarketDataProvider.GetExchangeUtcOffsetFromCache_";

        /// <summary>
        /// On a miss, result is set to TimeSpan.MinValue only to satisfy the out parameter, and the
        /// method returns false.
        /// </summary>
        private bool TryGetExchangeUtcOffsetFromCache(string symbol, out TimeSpan result)
        {
            var cacheKey = exchangeUtcOffsetCacheKeyPrefix + symbol;
            var cacheResult = cache.GetCacheItem(cacheKey);
            if (cacheResult != null)
            {
                result = (TimeSpan) cacheResult.Value;
                return true;
            }

            result = TimeSpan.MinValue;
            return false;
        }

        private void SaveUtcOffsetToCache(string symbol, TimeSpan result)
        {
            var cacheKey = exchangeUtcOffsetCacheKeyPrefix + symbol;
            // NOTE: Hardcoding Exchange utc offset cache expire time to 60 minutes. Non-Configurable
            cache.Add(cacheKey, result, DateTimeOffset.Now.AddMinutes(60));
        }

        /// <summary>
        /// Searches the symbols.
        /// </summary>
        /// <param name="searchString">The search string.</param>
        /// <returns>symbols</returns>
        [Obsolete]
        public IEnumerable<Symbol> SearchSymbols(string searchString)
        {
            // Blocks are taken while they are pending or Done, and the sequence completes after
            // the Done block. ToEnumerable is lazy, so nothing runs until the result is
            // enumerated.
            var query = SymbolQuery.CQLQuery(searchString, Culture);
            var blocks = Connection.StartTransaction(query)
                .HandleBlockErrors(true)
                .TakeWhile(block => block.Pending() || (TransactionStatus)block.Status == TransactionStatus.Done)
                .CompleteAfter(block => (TransactionStatus)block.Status == TransactionStatus.Done)
                .ToEnumerable();

            // Flattens the symbols from every block into one sequence, block by block.
            return blocks.SelectMany(block => GetSymbolsFromBlock(block), (block, symbol) => symbol);
        }

        /// <summary>
        /// Gets the trading sessions.
        /// </summary>
        /// <param name="symbol">The symbol.</param>
        /// <returns>sessions</returns>
        public Sessions GetTradingSessions(string symbol)
        {
            // Reads one block within defaultTimeout. Single throws if no block arrives at all.
            var block =
                Connection.StartTransaction(SessionQuery.BuildQuery(symbol))
                    .Take(1)
                    .Timeout(defaultTimeout)
                    .Single();

            if (block.HasError() || block.IsEmpty())
            {
                var errorMsg = block.ErrorMsg();

                Connection.DebugFormat("Unable to retrieve trading sessions '{0}' - error '{1}'",
                                       symbol,
                                       errorMsg);

                // The error is logged at debug level and then thrown with the block's status and
                // extended status.
                throw new CALBlockException(errorMsg, (TransactionStatus)block.Status, block.ExtendedStatus);
            }

            var row = block.TableList[0].RowList[0];

            var sessions = string.Empty;
            var exchangeUtcOffsetMinutes = 0;
            foreach (var cell in row.CellList)
            {
                // The first row may hold only the sessions and offset fields; any other field id
                // throws.
                switch ((CALField)cell.FieldId)
                {
                    case CALField.Sessions:
                        sessions = cell.StringValue;
                        break;
                    case CALField.ExchangeTimeZoneMinutesFromGMT:
                        exchangeUtcOffsetMinutes = cell.SignedValue;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(string.Format("Unexpected field '{0}'", cell.FieldId));
                }
            }

            // A row without a sessions value is treated as an invalid instrument.
            if (sessions.Length == 0)
            {
                throw new InvalidInstrumentException(
                    string.Format("Unable to retrieve trading sessions '{0}' - missing session column", symbol));
            }

            var result = new Sessions(sessions, exchangeUtcOffsetMinutes);
            return result;
        }

        /// <summary>
        /// Static and volatile, so one list is shared by all instances and the double-checked read
        /// below sees a fully assigned reference.
        /// </summary>
        private static volatile IList<ECNBook> _ecnBooks;
        static readonly object _ecnLock = new object();
        public IList<ECNBook> ECNBooks
        {
            get
            {
                //Double-Check locking pattern
                if (_ecnBooks == null)
                {
                    // Only one thread at a time runs GetEcnBooks. When it returns null, the field
                    // stays null, and the next access queries again.
                    lock (_ecnLock)
                    {
                        if (_ecnBooks == null)
                        {
                            _ecnBooks = GetEcnBooks();
                        }
                    }
                }

                return _ecnBooks;
            }
        }

        /// <summary>
        /// The ECN list is read eagerly, so a missing list throws here, before any observable
        /// exists.
        /// </summary>
        public IObservable<Level2Data> GetLevel2Data(Level2DataQueryCriteria criteria)
        {
            var ecnBooks = ECNBooks;
            if (ecnBooks == null)
            {
                throw new ApplicationException("Unable to retrieve ECNBooks for Level2 criteria.");
            }

            return Observable.Create<Level2Data>(observer =>
            {
                // Stays Disposable.Empty if starting the transaction throws, so the disposal
                // action below still works.
                IDisposable stream = Disposable.Empty;
                // Per-subscription counter of end-of-history items already emitted, updated with
                // Interlocked.
                var receivedEndOfHistory = 0;
                try
                {
                    stream = Connection.StartTransaction(LevelIIData.CQLQuery(criteria, ecnBooks))
                        .HandleBlockErrors(true)
                        .TimeoutFirst(defaultTimeout)
                        .Subscribe(block =>
                        {
                            var blockStatus = (TransactionStatus)block.Status;
                            var block_is_history = ((blockStatus & TransactionStatus.History) > 0);
                            var block_is_old = ((blockStatus & TransactionStatus.Old) > 0);
                            // A block is the last history block when it has the History or Old bit
                            // set and the Pending bit clear.
                            var block_is_last_history = (block_is_old || block_is_history) && ((blockStatus & TransactionStatus.Pending) == 0);

                            IEnumerator<LevelIIData> items = block.GetLevel2Data<LevelIIData>().GetEnumerator();
                            if (!items.MoveNext())
                            {
                                // CompareExchange with 1 and 1 only reads the counter. A synthetic
                                // end-of-history entry, stamped with the current UTC time, is sent
                                // only when the last history block is empty and none has been sent
                                // yet.
                                if (block_is_last_history && block.IsEmpty() && Interlocked.CompareExchange(ref receivedEndOfHistory, 1, 1) < 1)
                                {
                                    observer.OnNext(new Level2Data() { DateTime = DateTime.Now.ToUniversalTime(), Status = (Level2DataStatus)block.Status, Flag = OrderFlag.EndOfHistory, });
                                }
                                return;
                            }

                            bool isLastItem;
                            do
                            {
                                var currentItem = items.Current;
                                // Advanced one step ahead, so the last item of the block is known
                                // before it is flagged and emitted.
                                isLastItem = !items.MoveNext();
                                var itemStatus = (Level2DataStatus)currentItem.Status;

                                var result = new Level2Data()
                                {
                                    ID = (int)currentItem.ID,
                                    Type = (MarketMakerType)currentItem.Type,
                                    Price = currentItem.Price,
                                    Size = (int)currentItem.Size,
                                    DateTime = currentItem.DateTime,
                                    Depth = currentItem.ECNAggregateDepth,
                                    Status = itemStatus,
                                    Reference = currentItem.ECNReferenceNumber,
                                    Flag = OrderFlag.RealTime
                                };

                                // Items in history blocks are flagged History, except the last
                                // item of the last history block, which gets EndOfHistory and
                                // increments the counter. Items from other blocks keep the
                                // RealTime flag.
                                if (block_is_history)
                                {
                                    if (block_is_last_history && isLastItem)
                                    {
                                        Interlocked.Increment(ref receivedEndOfHistory);
                                        result.Flag = OrderFlag.EndOfHistory;
                                    }
                                    else
                                    { result.Flag = OrderFlag.History; }
                                }
                                // For an update, an ECN book item uses its own non-blank name and
                                // otherwise the name looked up by ECN code; other update items
                                // keep their own name. A non-update ECN item always uses the
                                // lookup, and all remaining items get an empty name. The lookup
                                // yields null when no book matches.
                                if ((itemStatus & Level2DataStatus.UPDATE) != 0)
                                {
                                    if ((itemStatus & Level2DataStatus.ECN_BOOK) != 0)
                                    {
                                        result.Name = (!string.IsNullOrEmpty(currentItem.Name) && currentItem.Name.Trim() != "")
                                                 ? currentItem.Name
                                                 : ecnBooks.Where(e => e.ECNCode == currentItem.ECNCode)
                                                        .Select(e => e.Name).FirstOrDefault();
                                    }
                                    else { result.Name = currentItem.Name; }
                                }
                                else if ((itemStatus & Level2DataStatus.ECN_BOOK) != 0)
                                {
                                    result.Name = ecnBooks.Where(e => e.ECNCode == currentItem.ECNCode).Select(e => e.Name).FirstOrDefault();
                                }
                                else
                                {
                                    result.Name = "";
                                }
                                observer.OnNext(result);
                            } while (!isLastItem);
                        },
                        observer.OnError,
                        observer.OnCompleted);
                }
                catch (Exception exception)
                {
                    // Covers failures in building the query or starting the transaction.
                    observer.OnError(exception);
                }
                return () => stream.Dispose();
            });
        }

        /// <summary>
        /// Reads one block of ECN rows and maps each cell onto an ECNCode property, chosen by field
        /// id through the reflection lookup. An error or empty block is logged and yields null, and
        /// so does a response with no rows, which makes ECNBooks try again on its next access.
        /// </summary>
        private IList<ECNBook> GetEcnBooks()
        {
            IList<ECNBook> result = null;

            Dictionary<uint, PropertyInfo> fieldLookup = NewsExtensions.BuildFieldLookupDictionary(typeof(ECNCode));

            var block =
                Connection.StartTransaction(ECNCode.CQLQuery())
                    .Take(1)
                    .Timeout(defaultTimeout)
                    .Single();

            if (block.HasError() || block.IsEmpty())
            {
                var error = block.ErrorMsg();

                logger.ErrorFormat("Unable to retrieve ECN info - error '{0}'", error);
            }
            else
            {
                result = new List<ECNBook>();

                foreach (var row in block.TableList[0].RowList)
                {
                    var item = new ECNCode();

                    foreach (var cell in row.CellList)
                    {
                        // The dictionary indexer throws if a cell's field id has no entry in the
                        // lookup.
                        var prop = fieldLookup[cell.FieldId];
                        if (prop != null) prop.SetValue(item, cell.Value(null), null);
                    }

                    result.Add(new ECNBook { ECNCode = item.ECN, Name = item.MarketMakerName });
                }

                result = result.Count > 0 ? result : null;
            }

            return result;
        }

        private IEnumerable<Symbol> GetSymbolsFromBlock(Block block)
        {
            // AsOrdered keeps the row order while the rows are mapped to symbols in parallel.
            var rows = block.TableList[0].RowList.AsParallel().AsOrdered();

            var symbols = rows.Select(row => new Symbol().ApplyRowToSymbol(row));
            return symbols.AsEnumerable();
        }

        private IObservable<Block> GetThrottledIntradayBarBlockStream( IObservable<Block> blocks )
        {
            // Publish shares one subscription between two branches. History blocks pass straight
            // through, while real-time blocks are sampled, which emits the newest block of each
            // period and nothing for a period in which none arrived.
            return RealTimeStreamSampleRate != null
                ? blocks.Publish( p => p.Where( b => !IsRealTimeBlock( b ) ) // history phase
                    .Merge( p.Where( b => IsRealTimeBlock( b ) ).Sample( TimeSpan.FromMilliseconds( RealTimeStreamSampleRate.Value ) ) ) ) // realtime
                    : blocks;
        }

        public void Dispose()
        {
            // GC.SuppressFinalize follows the standard dispose pattern.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Closes the connection only when this instance created it. The check does not stop a
            // second Dispose call from disposing the connection again.
            if (disposing && calConnectionCreatedInternally && Connection != null)
            {
                Connection.Dispose();
            }
        }

        #region constants

        /// <summary>
        /// One logger shared by all instances, used for the quote and ECN messages.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(typeof(CALMarketDataProvider));

        #endregion constants
    }
}
