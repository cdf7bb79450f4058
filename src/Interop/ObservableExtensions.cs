/*
 * Rx helpers for an observable's failures: one resubscribes after a delay, the other turns one
 * exception type into a final error dictionary tagged with a symbol.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;

namespace QuadaRo.MarketData.Interop
{
    internal static class ObservableExtensions
    {
        public static IObservable<TSource> RetryWithDelay<TSource>(this IObservable<TSource> source, TimeSpan delay, int retryCount)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (retryCount < 0) throw new ArgumentOutOfRangeException("retryCount");

            // Each subscription to delayedSource first waits out the delay and then subscribes to
            // source afresh.
            var delayedSource = Observable.Timer(delay).SelectMany(_ => source);
            // On the first error, Retry repeats the delayed resubscription at most retryCount
            // times, with a wait before each attempt.
            return source.Catch<TSource, Exception>(error => delayedSource.Retry(retryCount));
        }

        public static IObservable<Dictionary<string, object>> HandleException<TException>(this IObservable<Dictionary<string, object>> source, string symbol) where TException :Exception
        {
            if (source == null) throw new ArgumentNullException("source");

            // Only TException and its subclasses are caught. The stream then emits one dictionary
            // with "Symbol" and "Error" keys and completes instead of erroring.
            return source.Catch<Dictionary<string, object>, TException>(err =>
            {
                var errDictionary = new Dictionary<string, object>();
                errDictionary.Add("Symbol", symbol);
                errDictionary.Add("Error", err.Message);

                return Observable.Return<Dictionary<string, object>>(errDictionary);
            });
        }
    }
}
