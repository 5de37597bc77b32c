using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;

namespace TailingPOC
{
    public static class TrackingExtensions
    {
        /// <summary>
        /// For each target that arrives, a producer tails the items: each item for which itemPredicate holds
        /// counts for it, and whenever publishThreshold (producer, item, count) holds the producer is published.
        /// Once completePredicate holds, the producer stops tailing. The work runs on the scheduler.
        /// </summary>
        public static IObservable<TailingProducer<TTarget, TItem>> Track<TTarget, TItem>(
            this IObservable<TTarget> targets,
            Func<TailingProducer<TTarget, TItem>, TItem, bool> itemPredicate,
            Func<TailingProducer<TTarget, TItem>, bool> completePredicate,
            IScheduler scheduler,
            Func<TailingProducer<TTarget, TItem>, TItem, int, bool> publishThreshold,
            IObservable<TItem> items)
        {
            // Each target gets its own producer and its own subscription to items, so its count
            // starts at zero and only sees items that arrive after the target.
            return targets.ObserveOn(scheduler).SelectMany(target =>
            {
                var producer = new TailingProducer<TTarget, TItem>(target);
                // completePredicate is checked before each item, and once it holds, that target's
                // subscription ends. Count is raised before publishThreshold sees it: the first
                // match passes 1, so with (p, i, c) => c % 10 == 0 the producer is published on
                // the 10th, 20th, … match. The same producer instance is emitted every time.
                return items.ObserveOn(scheduler)
                    .TakeWhile(item => !completePredicate(producer))
                    .Where(item => itemPredicate(producer, item))
                    .Where(item => publishThreshold(producer, item, ++producer.Count))
                    .Select(item => producer);
            });
        }
    }
}
