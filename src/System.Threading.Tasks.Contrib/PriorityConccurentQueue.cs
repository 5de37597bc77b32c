/*
 * Holds items in five concurrent FIFO queues, one per priority level, indexed by the numeric
 * ThreadPriority value, and hands them out highest level first. TryAdd puts an item in the queue
 * at its priority's index. TryTake and ToList scan from index 4 down to 0, so higher levels come
 * out first and order is FIFO within a level. Count and enumeration read the five queues one after
 * another, so neither is one atomic view of the whole.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace System.Threading.Tasks.Contrib
{
    public class PriorityConccurentQueue<T> : IEnumerable<T>
    {
        /// <summary>
        /// The index is (int)ThreadPriority, so Lowest maps to 0 and Highest maps to 4; a value
        /// outside 0..4 makes TryAdd throw IndexOutOfRangeException.
        /// </summary>
        private readonly IProducerConsumerCollection<T>[] _queues = new IProducerConsumerCollection<T>[5];

        public PriorityConccurentQueue()
        {
            for (var i = 0; i < _queues.Length; i++)
            {
                _queues[i] = new ConcurrentQueue<T>();
            }
        }

        public void CopyTo(T[] array)
        {
            var elements = ToArray();

            // The snapshot is taken once, so later adds do not change how many items are copied; a
            // destination shorter than the snapshot makes Array.Copy throw.
            Array.Copy(elements, array, elements.Length);
        }

        public IList<T> ToList()
        {
            var retval = new List<T>();

            for (var i = _queues.Length - 1; i >= 0; i--)
            {
                retval.AddRange(_queues[i]);
            }

            return retval;
        }

        public T[] ToArray() { return ToList().ToArray(); }

        public bool TryAdd(PriorityWrapper<T> item)
        {
            return TryAdd(item.Item, item.Priority);
        }

        public bool TryAdd(T item, ThreadPriority priority)
        {
            return _queues[(int)priority].TryAdd(item);
        }

        public bool TryTake(out T item)
        {
            for (var i = _queues.Length - 1; i >= 0; i--)
            {
                // A lower level is tried only when every higher level was empty at the moment it
                // was checked.
                if (_queues[i].TryTake(out item))
                {
                    return true;
                }
            }

            item = default(T);

            return false;
        }

        public int Count { get { return _queues.Sum(q => q.Count); } }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return ToList().GetEnumerator();
        }
    }
}
