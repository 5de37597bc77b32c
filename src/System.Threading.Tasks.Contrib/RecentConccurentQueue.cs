/*
 * Keeps only the most recent items: a concurrent FIFO queue that dequeues its oldest item whenever
 * a successful add pushes the tracked count above bufferSize. Enqueue and TryDequeue go through
 * the explicit TryAdd and TryTake, so a separate _count is kept in step with the inner queue using
 * Interlocked calls, and Count reports that counter. Peek, copying, arrays and enumeration read
 * the inner queue directly.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace System.Threading.Tasks.Contrib
{
    public class RecentConccurentQueue<T> : IProducerConsumerCollection<T>
    {
        private readonly ConcurrentQueue<T> _innerQueue = new ConcurrentQueue<T>();

        private readonly int _bufferSize;

        /// <summary>
        /// With a bufferSize of 0 or less, each successful add is followed by an attempt to dequeue
        /// the oldest item.
        /// </summary>
        public RecentConccurentQueue(int bufferSize)
        {
            _bufferSize = bufferSize;
        }

        public void Enqueue(T item)
        {
            ((IProducerConsumerCollection<T>)this).TryAdd(item);
        }

        public bool TryDequeue(out T result)
        {
            return ((IProducerConsumerCollection<T>)this).TryTake(out result);
        }

        public bool TryPeek(out T result)
        {
            return _innerQueue.TryPeek(out result);
        }

        public void CopyTo(T[] array, int index)
        {
            _innerQueue.CopyTo(array, index);
        }

        public T[] ToArray()
        {
            return _innerQueue.ToArray();
        }

        /// <summary>
        /// Counts adds minus removals made through this class; between an add and its Interlocked
        /// update, it can briefly differ from the inner queue's length.
        /// </summary>
        int _count;
        bool IProducerConsumerCollection<T>.TryAdd(T item)
        {
            var retval = ((IProducerConsumerCollection<T>)_innerQueue).TryAdd(item);
            if (retval)
            {
                var count = Interlocked.Increment(ref _count);
                T r;
                // With bufferSize 3, the fourth add raises count to 4, the oldest item is dequeued
                // and count drops back to 3. The count is decremented only when that dequeue
                // succeeds, so if a concurrent TryTake empties the queue first, the removal is not
                // counted twice.
                if (count > _bufferSize && _innerQueue.TryDequeue(out r))
                {
                    Interlocked.Decrement(ref _count);
                }
            }

            return retval;
        }

        bool IProducerConsumerCollection<T>.TryTake(out T item)
        {
            var retval = ((IProducerConsumerCollection<T>)_innerQueue).TryTake(out item);
            if (retval)
            {
                Interlocked.Decrement(ref _count);
            }

            return retval;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _innerQueue.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _innerQueue.GetEnumerator();
        }

        void ICollection.CopyTo(Array array, int index)
        {
            ((ICollection)_innerQueue).CopyTo(array, index);
        }

        public int Count
        {
            get { return _count; }
        }

        bool ICollection.IsSynchronized
        {
            get { return ((ICollection)_innerQueue).IsSynchronized; }
        }

        object ICollection.SyncRoot
        {
            get { return ((ICollection)_innerQueue).SyncRoot; }
        }
    }
}
