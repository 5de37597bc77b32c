/*
 * Internal view of a Guid-identified queue with state flags and a batch dequeue that reports its
 * taken count.
 */
using System;

namespace System.Reactive.Contrib
{
    internal interface IQueuePoolMember
    {
        Guid Id { get; }
        bool IsEmpty { get; }
        bool TryDequeueBatch(int batchSize, out int count);
        bool DequeueOnLowPriority { get; }
        bool AddingCompleted { get; }
        bool Disposed { get; }
    }
}
