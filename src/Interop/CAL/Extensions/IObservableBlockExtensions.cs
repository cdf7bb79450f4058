/*
 * Reactive operators for block streams. HandleBlockErrors turns block status into stream outcomes:
 * fatal errors fail the stream, non-fatal errors end it after the block, and offline blocks are
 * counted and optionally dropped, with a metrics counter bumped each time. The other operators end
 * a stream after a matching item, filter out offline or warning blocks, or put a deadline on the
 * first item only.
 */
using System;
using System.Reactive.Linq;
using QuadaRo.MarketData.Common.Metrics;
using QuadaRo.MarketData.Interop.CAL;
namespace QuadaRo.MarketData.Interop.CAL.Extensions
{
    public static class IObservableBlockExtensions
    {
        /// <summary>
        /// The checks run in order. A fatal error counts a metric and fails with a
        /// CALBlockException carrying the message and both status codes. A non-fatal error emits
        /// the block and then completes. A data-feed-not-connected block is counted, and is dropped
        /// when eatDataFeedNotConnected is true (the default) or passed on otherwise. All other
        /// blocks pass through unchanged.
        /// </summary>
        public static IObservable<DataGroup.Types.Block> HandleBlockErrors(this IObservable<DataGroup.Types.Block> source, bool eatDataFeedNotConnected = true)
        {
            return Observable.Create<DataGroup.Types.Block>(delegate(IObserver<DataGroup.Types.Block> o)
            {
                return source.Subscribe(delegate(DataGroup.Types.Block block)
                {
                    if (block.HasFatalError())
                    {
                        TsMetrics.Counter<BlockErrorMetrics>((BlockErrorMetrics e) => e.FatalError, 1, 1.0);
                        o.OnError(new CALBlockException(block.ErrorMsg(), (TransactionStatus)block.Status, block.ExtendedStatus));
                        return;
                    }
                    if (block.HasNonFatalError())
                    {
                        TsMetrics.Counter<BlockErrorMetrics>((BlockErrorMetrics e) => e.NonFatalError, 1, 1.0);
                        o.OnNext(block);
                        o.OnCompleted();
                        return;
                    }
                    if (block.HasDataFeedNotConnected())
                    {
                        TsMetrics.Counter<BlockErrorMetrics>((BlockErrorMetrics e) => e.DatafeedNotConnected, 1, 1.0);
                        if (eatDataFeedNotConnected)
                        {
                            return;
                        }
                    }
                    o.OnNext(block);
                }, o.OnError, o.OnCompleted);
            });
        }

        /// <summary>
        /// The matching block is emitted before completion, so it is the last item the subscriber
        /// sees.
        /// </summary>
        public static IObservable<DataGroup.Types.Block> CompleteAfter(this IObservable<DataGroup.Types.Block> source, Predicate<DataGroup.Types.Block> predicate)
        {
            return Observable.Create<DataGroup.Types.Block>(delegate(IObserver<DataGroup.Types.Block> o)
            {
                return source.Subscribe(delegate(DataGroup.Types.Block block)
                {
                    o.OnNext(block);
                    if (predicate(block))
                    {
                        o.OnCompleted();
                    }
                }, o.OnError, o.OnCompleted);
            });
        }

        public static IObservable<DataGroup.Types.Block> IgnoreOfflineNotificationBlocks(this IObservable<DataGroup.Types.Block> source)
        {
            return Observable.Where<DataGroup.Types.Block>(source, (DataGroup.Types.Block b) => !b.HasOfflineNotification());
        }

        public static IObservable<DataGroup.Types.Block> IgnoreWarningBlocks(this IObservable<DataGroup.Types.Block> source)
        {
            return Observable.Where<DataGroup.Types.Block>(source, (DataGroup.Types.Block b) => b.ExtendedStatus != ExtendedTransactionStatus.EX_WARNING);
        }

        /// <summary>
        /// Publish shares one source subscription between TakeWhile, which emits the leading
        /// matches, and SkipWhile plus Take(1), which emits the first item that fails. For source
        /// 1, 2, 5, 3 with x &lt; 4, the output is 1, 2, 5, then completion.
        /// </summary>
        public static IObservable<T> TakeWhileInclusive<T>(this IObservable<T> source, Func<T, bool> predicate)
        {
            return source.Publish(delegate(IObservable<T> co)
            {
                return Observable.Merge<T>(co.TakeWhile(predicate), co.SkipWhile(predicate).Take(1));
            });
        }

        /// <summary>
        /// The timer branch emits no values, because Where drops its single default item, and then
        /// throws a TimeoutException. Amb keeps whichever sequence produces the first notification.
        /// A source that emits, completes or fails within the timeout therefore wins, and later
        /// gaps are never timed. With a 5 s timeout and a first item at 3 s, no timeout can occur.
        /// </summary>
        public static IObservable<T> TimeoutFirst<T>(this IObservable<T> source, TimeSpan timeout)
        {
            IObservable<T> observable = Observable.Concat<T>(Observable.Where<T>(Observable.Select<long, T>(Observable.Take<long>(Observable.Timer(timeout), 1), (long n) => default(T)), (T t) => false), Observable.Throw<T>(new TimeoutException(string.Format("Timed out waiting on first sequence after {0} milliseconds.", timeout.TotalMilliseconds))));
            return Observable.Amb<T>(source, observable);
        }

        /// <summary>
        /// Same race as the overload above, with the symbol added to the timeout message.
        /// </summary>
        public static IObservable<T> TimeoutFirst<T>(this IObservable<T> source, TimeSpan timeout, string quoteSymbol)
        {
            IObservable<T> observable = Observable.Concat<T>(Observable.Where<T>(Observable.Select<long, T>(Observable.Take<long>(Observable.Timer(timeout), 1), (long n) => default(T)), (T t) => false), Observable.Throw<T>(new TimeoutException(string.Format("Timed out waiting on first sequence after {0} milliseconds waiting on data for symbol {1}.", timeout.TotalMilliseconds, quoteSymbol))));
            return Observable.Amb<T>(source, observable);
        }
    }
}
