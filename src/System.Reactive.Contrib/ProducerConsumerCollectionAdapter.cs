/*
 * Adapts an IProducerConsumerCollection to IQueueAdapter. Each enqueued value is wrapped in an
 * RxQueueItem, which captures the caller's ExecutionContext only when FlowEnqueueContext is among
 * the behaviors.
 */
using System.Collections.Concurrent;
using System.Threading;

namespace System.Reactive.Contrib
{
    internal class ProducerConsumerCollectionAdapter<T> : IQueueAdapter<T>, IDisposable
    {
        private readonly IProducerConsumerCollection<RxQueueItem<T>> _collection;
        private bool _isFlowEnqueueContext; 

        public ProducerConsumerCollectionAdapter(
            IProducerConsumerCollection<RxQueueItem<T>> collection, 
            RxQueueBehaviors behaviors,
            string queueName)
        {
            _collection = collection;
            // Flag test, so FlowEnqueueContext combined with other behaviors still enables context
            // capture.
            _isFlowEnqueueContext = (behaviors & RxQueueBehaviors.FlowEnqueueContext) == RxQueueBehaviors.FlowEnqueueContext;
        }

        #region Implementation of IQueueAdapter<T>

        void IQueueAdapter<T>.Enqueue(T item)
        {
            var rxItem = new RxQueueItem<T>(item, _isFlowEnqueueContext);

            // TryAdd can refuse an item, and this loop yields and retries, so Enqueue blocks until
            // the collection accepts it.
            while (!_collection.TryAdd(rxItem))
            {
                Thread.Yield();
            }
        }

        public bool TryTake(out RxQueueItem<T> item)
        {
            return _collection.TryTake(out item);
        }

        public bool IsEmpty
        {
            // Emptiness is judged from the collection's Count at this instant and can change
            // immediately under concurrent use.
            get { return _collection.Count == 0; }
        }

        #endregion

        #region Implementation of IDisposable

        public void Dispose()
        {            
        }

        #endregion
    }

}
