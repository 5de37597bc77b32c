/*
 * Disposable queue contract: items go in as T and come out as RxQueueItem<T> through a try-take.
 */
using System;

namespace System.Reactive.Contrib
{
    public interface IQueueAdapter<T>: IDisposable
    {
        void Enqueue(T item);

        bool TryTake(out RxQueueItem<T> item);

        bool IsEmpty { get; }
    }
}
