using System.Collections.Concurrent;
using System.Threading;

namespace System.Reactive.Contrib
{
    /// <summary>
    /// A subject backed by a queue: the values it is given are enqueued, and its dequeue workers
    /// publish them to the observers. Values enqueued before the first observer wait for one.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class QueueSubject<T> : SubjectBase<T>
    {
        private const int BATCH_SIZE = 100;
        private const int DRAIN_CHECK_MILLISECONDS = 10;
        private readonly IQueueAdapter<T> _queue;
        private readonly RxQueueBehaviors _behaviors;
        private readonly ManualResetEventSlim _syncWhenItemAdded = new ManualResetEventSlim(false);
        private readonly ManualResetEventSlim _syncWhenDrained = new ManualResetEventSlim(false);
        private int _workingCount;
        private volatile bool _addingCompleted;

        private QueueSubject(IProducerConsumerCollection<RxQueueItem<T>> collection,
            RxQueueBehaviors behaviors, int degreeOfParallelism, string name)
            : base(ConcurrentPublicationBehavior.Sync)
        {
            _behaviors = behaviors;
            _queue = new ProducerConsumerCollectionAdapter<T>(collection, behaviors, name);

            var workers = DequeueOnLowPriority ? 1 : Math.Max(1, degreeOfParallelism);
            for (var i = 0; i < workers; i++)
            {
                var worker = new Thread(Dequeuing) { IsBackground = true, Name = name };
                if (DequeueOnLowPriority)
                {
                    worker.Priority = ThreadPriority.Lowest;
                }
                worker.Start();
            }
        }

        #region Create

        public static QueueSubject<T> Create(RxQueueBehaviors behaviors, int degreeOfParallelism = 1,
            string name = null, int boundedCapacity = 0)
        {
            return Create(new ConcurrentQueue<RxQueueItem<T>>(), behaviors, degreeOfParallelism, name);
        }

        public static QueueSubject<T> Create(IProducerConsumerCollection<RxQueueItem<T>> collection,
            RxQueueBehaviors behaviors, int degreeOfParallelism, string name)
        {
            return new QueueSubject<T>(collection, behaviors, degreeOfParallelism, name);
        }

        #endregion

        public bool DequeueOnLowPriority
        {
            get { return (_behaviors & RxQueueBehaviors.DequeueOnLowPriority) != 0; }
        }

        public bool AddingCompleted
        {
            get { return _addingCompleted; }
        }

        private bool IsDrained
        {
            get { return _queue.IsEmpty && Volatile.Read(ref _workingCount) == 0; }
        }

        public void Enqueue(T value)
        {
            ((IObserver<T>)this).OnNext(value);
        }

        public void OnNext(T value)
        {
            Enqueue(value);
        }

        /// <summary>
        /// No more values are expected: once the queue is drained, the observers get OnCompleted.
        /// </summary>
        public void CompleteAdding()
        {
            _addingCompleted = true;
            _syncWhenItemAdded.Set();
        }

        /// <summary>
        /// Blocks until the queue is drained (or the subject disposed).
        /// </summary>
        public void WaitWhileWorking()
        {
            while (!_isDisposed && !IsDrained)
            {
                _syncWhenDrained.Reset();
                if (!IsDrained)
                {
                    _syncWhenDrained.Wait(DRAIN_CHECK_MILLISECONDS);
                }
            }
        }

        private void Dequeuing()
        {
            while (!_isDisposed)
            {
                WaitIfNoSubscribersRegistered();
                int count;
                if (TryDequeueBatch(BATCH_SIZE, out count))
                {
                    continue;
                }

                _syncWhenItemAdded.Reset();
                if (_queue.IsEmpty && !_addingCompleted && !_isDisposed)
                {
                    _syncWhenItemAdded.Wait();
                }
            }
        }

        /// <summary>
        /// Publishes up to batchSize values; once the queue is drained after CompleteAdding, completes.
        /// </summary>
        /// <returns>Whether any value was taken.</returns>
        public bool TryDequeueBatch(int batchSize, out int count)
        {
            count = 0;
            Interlocked.Increment(ref _workingCount);
            try
            {
                RxQueueItem<T> item;
                while (count < batchSize && !_isDisposed && ObserverCount != 0 && _queue.TryTake(out item))
                {
                    count++;
                    PublishItem(item);
                }
            }
            finally
            {
                Interlocked.Decrement(ref _workingCount);
            }

            if (count == 0 && IsDrained)
            {
                _syncWhenDrained.Set();
                if (_addingCompleted)
                {
                    // observers get OnCompleted (or the error) on this dequeue thread
                    Dispose();
                }
            }
            return count != 0;
        }

        private void PublishItem(RxQueueItem<T> item)
        {
            try
            {
                if (item.EnqueueContext == null)
                    AtomicPublish(item.Data);
                else
                    ExecutionContext.Run(item.EnqueueContext, state => AtomicPublish(item.Data), null);
            }
            catch (Exception ex)
            {
                lock (_syncRoot)
                {
                    _error = ex;
                }

                Dispose();

                NotifyOperationException(QueueSubjectExceptionType.InternalEngine, "Publish failure", ex);
            }
        }

        private void AtomicPublish(T value)
        {
            if (!Publish(value))
            {
                if (!_isDisposed)
                    _queue.Enqueue(value);
            }
        }

        protected override void OnNextOccurs(T value)
        {
            _queue.Enqueue(value);
            if (!_syncWhenItemAdded.IsSet)
            {
                _syncWhenItemAdded.Set();
            }
        }

        protected override void OnCompletedOccurs()
        {
            CompleteAdding();
        }

        protected override void OnErrorOccurs(Exception error)
        {
            CompleteAdding();
        }

        protected override void OnDispose(bool disposing)
        {
            _syncWhenItemAdded.Set();
            _syncWhenDrained.Set();
            _queue.Dispose();
        }
    }
}
