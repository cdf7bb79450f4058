/*
 * Turns one Notification into an observable sequence that replays it to each subscriber on a
 * scheduler, defaulting to the immediate scheduler.
 */
using System.Concurrency;
using System.Linq.Expressions;

namespace System.Linq
{
    internal static class Notification
    {
        public static IObservable<T> ToObservable<T>(this Notification<T> notification)
        {
            if (notification == null) { throw new ArgumentNullException("notification"); }
            return notification.ToObservable(Scheduler.Immediate);
        }

        public static IObservable<T> ToObservable<T>(this Notification<T> notification, IScheduler scheduler)
        {
            if (notification == null) { throw new ArgumentNullException("notification"); }
            if (scheduler == null) { throw new ArgumentNullException("scheduler"); }

            // Each subscription schedules its own delivery, and the disposable returned by
            // Schedule serves as that subscription.
            return new AnonymousObservable<T>(observer =>
                scheduler.Schedule(() =>
                {
                    notification.Accept(observer);
                    // An OnNext alone would leave the sequence open, so OnCompleted follows it;
                    // OnError and OnCompleted notifications already end it.
                    if (notification.Kind == NotificationKind.OnNext)
                        observer.OnCompleted();
                })
            );
        }
    }
}
