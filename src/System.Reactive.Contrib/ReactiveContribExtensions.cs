using System.Collections.Generic;
using System.Reactive.Contrib.Helpers;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Contrib;

namespace System.Reactive.Contrib
{
    /// <summary>
    /// Utility methods for Rx Contrib
    /// </summary>
    public static class ReactiveContribExtensions
    {
        /// <summary>
        /// Groups the elements of an observable sequence according to a specified key selector function
        /// until a duration observable expression completes. Upon completion of a duration observable,
        /// the corresponding group will expire. Elements arriving at an expired group will result in a
        /// new group being created.
        /// </summary>
        /// <typeparam name="TKey">Key type</typeparam>
        /// <typeparam name="TElement">Element type</typeparam>
        /// <typeparam name="TSource">Source type</typeparam>
        /// <typeparam name="TDuration">Duration type</typeparam>
        /// <param name="source">Source observable</param>
        /// <param name="keySelector">Key selector function</param>
        /// <param name="elementSelector">Element value function</param>
        /// <param name="durationSelector">Group object lifecycle final event selector</param>
        /// <returns>An observable sequence with a nested observable for each key for which values are represented.</returns>
        public static IObservable<IGroupedObservable<TKey, TElement>> GroupByUntilConcurrent<TSource, TKey, TElement, TDuration>(this IObservable<TSource> source,
                                                                                               Func<TSource, TKey> keySelector, Func<TSource, TElement> elementSelector,
                                                                                               Func<IGroupedObservable<TKey, TElement>, IObservable<TDuration>> durationSelector)
        {
            // Same as the full overload, with the default comparer for TKey.
            return GroupByUntilConcurrent(source, keySelector, elementSelector, durationSelector, EqualityComparer<TKey>.Default);
        }

        /// <summary>
        /// Groups the elements of an observable sequence according to a specified key selector function
        /// and comparer until a duration observable expression completes. Upon completion of a duration
        /// observable, the corresponding group will expire. Elements arriving at an expired group will result 
        /// in a new group being created.
        /// </summary>
        /// <typeparam name="TKey">Key type</typeparam>
        /// <typeparam name="TSource">Source type</typeparam>
        /// <typeparam name="TDuration">Duration type</typeparam>
        /// <param name="source">Source observable</param>
        /// <param name="keySelector">Key selector function</param>
        /// <param name="durationSelector">Group object lifecycle final event selector</param>
        /// <param name="comparer">Equality comparer for key values</param>
        /// <returns>An observable sequence with a nested observable for each key for which values are represented.</returns>
        public static IObservable<IGroupedObservable<TKey, TSource>> GroupByUntilConcurrent<TSource, TKey, TDuration>(this IObservable<TSource> source,
                                                                                               Func<TSource, TKey> keySelector,
                                                                                               Func<IGroupedObservable<TKey, TSource>, IObservable<TDuration>> durationSelector,
                                                                                               IEqualityComparer<TKey> comparer)
        {
            // Elements are the source values themselves.
            return GroupByUntilConcurrent(source, keySelector, x => x, durationSelector, comparer);
        }

        /// <summary>
        /// Groups the elements of an observable sequence according to a specified key selector function
        /// until a duration observable expression completes. Upon completion of a duration observable,
        /// the corresponding group will expire. Elements arriving at an expired group will result in a
        /// new group being created.
        /// </summary>
        /// <typeparam name="TKey">Key type</typeparam>
        /// <typeparam name="TSource">Source type</typeparam>
        /// <typeparam name="TDuration">Duration type</typeparam>
        /// <param name="source">Source observable</param>
        /// <param name="keySelector">Key selector function</param>
        /// <param name="durationSelector">Group object lifecycle final event selector</param>
        /// <returns>An observable sequence with a nested observable for each key for which values are represented.</returns>
        public static IObservable<IGroupedObservable<TKey, TSource>> GroupByUntilConcurrent<TSource, TKey, TDuration>(this IObservable<TSource> source,
                                                                                               Func<TSource, TKey> keySelector,
                                                                                               Func<IGroupedObservable<TKey, TSource>, IObservable<TDuration>> durationSelector)
        {
            // Identity elements and the default comparer.
            return GroupByUntilConcurrent(source, keySelector, x => x, durationSelector, EqualityComparer<TKey>.Default);
        }

        /// <summary>
        /// Groups the elements of an observable sequence according to a specified key selector function,
        /// comparer and element selector function until a duration observable expression completes. 
        /// Upon completion of a duration observable, the corresponding group will expire. Elements 
        /// arriving at an expired group will result in a  new group being created.
        /// </summary>
        /// <typeparam name="TKey">Key type</typeparam>
        /// <typeparam name="TElement">Element type</typeparam>
        /// <typeparam name="TSource">Source type</typeparam>
        /// <typeparam name="TDuration">Duration type</typeparam>
        /// <param name="source">Source observable</param>
        /// <param name="keySelector">Key selector function</param>
        /// <param name="elementSelector">Element value function</param>
        /// <param name="durationSelector">Group object lifecycle final event selector</param>
        /// <param name="comparer">Equality comparer for key values</param>
        /// <returns>An observable sequence with a nested observable for each key for which values are represented.</returns>
        public static IObservable<IGroupedObservable<TKey, TElement>> GroupByUntilConcurrent<TSource, TKey, TElement, TDuration>(this IObservable<TSource> source,
                                                                                               Func<TSource, TKey> keySelector, Func<TSource, TElement> elementSelector,
                                                                                               Func<IGroupedObservable<TKey, TElement>, IObservable<TDuration>> durationSelector,
                                                                                               IEqualityComparer<TKey> comparer)
        {
            // Every overload ends here.
            return new GroupByUntilConcurrent<TSource, TKey, TElement, TDuration>(source, keySelector, elementSelector, durationSelector, comparer);
        }

        /// <summary>
        /// Subscribes to an observable sequence using a weak link to the observer.  If the observer is GC-ed, 
        /// the subscription will be disposed.
        /// </summary>
        /// <typeparam name="T">Observable element type.</typeparam>
        /// <param name="observer">Observer to weakly subscribe to this observable.</param>
        /// <returns>Subscription object.</returns>
        public static IDisposable WeakSubscribe<T>(this IObservable<T> instance, IObserver<T> observer)
        {
            return WeakSubscribe(instance, observer, null);
        }

        /// <summary>
        /// Subscribes to an observable sequence using a weak link to the observer.  If the observer is GC-ed, 
        /// the subscription will be disposed.
        /// </summary>
        /// <typeparam name="T">Observable element type.</typeparam>
        /// <param name="observer">Observer to weakly subscribe to this observable.</param>        
        /// <param name="disposeCallback">Action to run when the observer is disposed and GC-ed.</param>
        /// <returns>Subscription object.</returns>
        public static IDisposable WeakSubscribe<T>(this IObservable<T> instance, IObserver<T> observer, Action<IObserver<T>> disposeCallback)
        {
            var weakObserver = new WeakObserver<T>(observer, disposeCallback);
            return instance.Subscribe(weakObserver);
        }

        /// <summary>
        /// Returns the source sequence, however it ensures that the notifications are delivered on a thread
        /// with a lower priority than normal.
        /// </summary>
        /// <param name="priority">Not used; notifications are scheduled on the low priority task scheduler.</param>
        public static IObservable<T> ObserveOnLowest<T>(this IObservable<T> instance, ThreadPriority priority = ThreadPriority.BelowNormal)
        {
            // Defer and Create give each subscriber its own subscription to the source and its own
            // cancellation; the priority argument is never read.
            return Observable.Defer(() => Observable.Create<T>(obs =>
            {
                var scheduler = TaskLowestPriorityScheduler.Default;
                var cancelDisp = new CancellationDisposable();

                // Each notification starts as its own LongRunning task on the low-priority
                // scheduler, so when they run, and whether OnNext calls overlap, depends on that
                // scheduler. A faulted task is only traced and never reaches the subscriber.
                var sourceSubscriber = instance
                    .Subscribe(
                        item =>
                            Task.Factory.StartNew(() => obs.OnNext(item),
                                cancelDisp.Token,
                                TaskCreationOptions.LongRunning,
                                scheduler)
                                .ContinueWith(
                                    tsk =>
                                        TraceSourceHelper.Error("ObserveOnLowest failed (OnNext): {0}", tsk.Exception),
                                    TaskContinuationOptions.OnlyOnFaulted),
                        ex =>
                        {
                            // OnError and OnCompleted take the same path as OnNext: a separate
                            // task, failures only traced.
                            Task.Factory.StartNew(() => obs.OnError(ex),
                                cancelDisp.Token,
                                TaskCreationOptions.LongRunning,
                                scheduler)
                                .ContinueWith(tsk =>
                                    TraceSourceHelper.Error("ObserveOnLowest failed (OnError): {0}", tsk.Exception),
                                    TaskContinuationOptions.OnlyOnFaulted);
                        },
                        () =>
                        {
                            Task.Factory.StartNew(() => obs.OnCompleted(),
                                cancelDisp.Token,
                                TaskCreationOptions.LongRunning,
                                scheduler)
                                .ContinueWith(tsk =>
                                    TraceSourceHelper.Error("ObserveOnLowest failed (OnCompleted): {0}", tsk.Exception),
                                    TaskContinuationOptions.OnlyOnFaulted);
                        });

                // CompositeDisposable disposes in the order added: first cancel notifications not
                // yet started, then leave the source; a notification arriving in between gets a
                // cancelled token and its task never runs the observer.
                return new CompositeDisposable(cancelDisp, sourceSubscriber);
            }));
        }

        public static IObservable<T> Unwrap<T>(this IObservable<Task<T>> source)
        {
            // Results arrive in completion order, not source order; a faulted or cancelled task
            // ends the whole sequence with OnError.
            return source.SelectMany(t => t.ToObservable());
        }

        /// <summary>
        /// Buffers a source whose notifications may come from several threads at once (the source is serialized first).
        /// </summary>
        public static IObservable<IList<T>> BufferSafe<T>(this IObservable<T> source, Func<TimeSpan> timeSpan)
        {
            // timeSpan is called once, here, not per subscription or per buffer. Synchronize
            // serializes the calls so Buffer never sees two notifications at once.
            return source.Synchronize().Buffer(timeSpan());
        }

        public static IObservable<IList<T>> BufferSafe<T>(this IObservable<T> source, Func<TimeSpan> timeSpan, int count)
        {
            // Evaluates timeSpan once and defers to the TimeSpan overload.
            return source.BufferSafe(timeSpan(), count);
        }

        public static IObservable<IList<T>> BufferSafe<T>(this IObservable<T> source, TimeSpan timeSpan, int count)
        {
            // A list is emitted when timeSpan passes or count values arrive, whichever comes
            // first; count must be positive.
            return source.Synchronize().Buffer(timeSpan, count);
        }

        public static IObservable<IList<T>> BufferSafe<T>(this IObservable<T> source, int count)
        {
            // Lists of count values; on completion the last one may be shorter.
            return source.Synchronize().Buffer(count);
        }
    }
}
