using System.Collections.Generic;
using System.Reactive.Linq;

namespace System.Reactive.Contrib
{
    /// <summary>
    /// Rx's GroupByUntil over a source whose notifications may come from several threads at once:
    /// the source is serialized before it is grouped.
    /// </summary>
    internal class GroupByUntilConcurrent<TSource, TKey, TElement, TDuration> : IObservable<IGroupedObservable<TKey, TElement>>
    {
        private readonly IObservable<IGroupedObservable<TKey, TElement>> _groups;

        public GroupByUntilConcurrent(IObservable<TSource> source,
                                      Func<TSource, TKey> keySelector, Func<TSource, TElement> elementSelector,
                                      Func<IGroupedObservable<TKey, TElement>, IObservable<TDuration>> durationSelector,
                                      IEqualityComparer<TKey> comparer)
        {
            // Synchronize serializes calls so GroupByUntil sees one at a time. Each Subscribe
            // subscribes to source again.
            _groups = source.Synchronize().GroupByUntil(keySelector, elementSelector, durationSelector, comparer);
        }

        public IDisposable Subscribe(IObserver<IGroupedObservable<TKey, TElement>> observer)
        {
            return _groups.Subscribe(observer);
        }
    }
}
