/*
 * Turns values pushed into the subject into a queue that dequeue workers drain and publish to the
 * subject's observers. Values go through OnNextOccurs into the queue adapter, and SignalWork wakes
 * either the subject's own threads running Dequeuing or the shared QueuePool, which calls
 * TryDequeueBatch through IQueuePoolMember. Each item is published on its own, inside the context
 * captured at enqueue when there is one, and a value the base Publish refuses is enqueued again.
 * CompleteAdding, upstream completion or an upstream error end adding; the worker that then finds
 * the queue drained disposes the subject, and WaitWhileWorking lets a caller block until that
 * drain.
 */
using System.Collections.Concurrent;
using System.Reactive.Contrib.Helpers;
using System.Threading;
using System.Threading.Tasks.Contrib;

namespace System.Reactive.Contrib
{
    /// <summary>
    /// A subject backed by a queue: the values it is given are enqueued, and its dequeue workers
    /// publish them to the observers. Values enqueued before the first observer wait for one.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class QueueSubject<T> : SubjectBase<T>, IQueuePoolMember
    {
        /// <summary>
        /// Largest number of items one pass takes before the worker loops and rechecks disposal and
        /// observers.
        /// </summary>
        private const int BATCH_SIZE = 100;
        /// <summary>
        /// WaitWhileWorking waits at most this long per round, so it rechecks IsDrained at least
        /// every 10 ms even if no Set arrives.
        /// </summary>
        private const int DRAIN_CHECK_MILLISECONDS = 10;
        private readonly IQueueAdapter<T> _queue;
        private readonly RxQueueBehaviors _behaviors;
        private readonly string _name;
        private readonly Guid _id = Guid.NewGuid();
        /// <summary>
        /// Held around each batch unless ConcurrentWorkers is set, so that with several workers
        /// only one publishes at a time.
        /// </summary>
        private readonly object _dequeueLock = new object();
        /// <summary>
        /// Set by SignalWork and OnDispose; Dequeuing resets it and waits on it when the queue is
        /// empty.
        /// </summary>
        private readonly ManualResetEventSlim _syncWhenItemAdded = new ManualResetEventSlim(false);
        /// <summary>
        /// Set when a batch takes nothing and IsDrained holds, and on dispose.
        /// </summary>
        private readonly ManualResetEventSlim _syncWhenDrained = new ManualResetEventSlim(false);
        /// <summary>
        /// Number of batches in progress; an item already taken from the queue but not yet
        /// published keeps IsDrained false through this count.
        /// </summary>
        private int _workingCount;
        /// <summary>
        /// Threads currently publishing inside DetectRace; a value above 1 means observers run
        /// concurrently.
        /// </summary>
        private int _publishingCount;
        /// <summary>
        /// Volatile so dequeue threads see CompleteAdding without taking a lock.
        /// </summary>
        private volatile bool _addingCompleted;

        /// <summary>
        /// PublishAsync selects the base's ASyncPerSubscriber publication, otherwise publication is
        /// Sync.
        /// </summary>
        private QueueSubject(IProducerConsumerCollection<RxQueueItem<T>> collection,
            RxQueueBehaviors behaviors, int degreeOfParallelism, string name)
            : base(Has(behaviors, RxQueueBehaviors.PublishAsync)
                ? ConcurrentPublicationBehavior.ASyncPerSubscriber
                : ConcurrentPublicationBehavior.Sync)
        {
            _behaviors = behaviors;
            _name = name;
            _enforceWeakSubscription = Has(behaviors, RxQueueBehaviors.EnforceWeakSubscription);
            _queue = new ProducerConsumerCollectionAdapter<T>(collection, behaviors, name);

            // With UseDequeuePool the pool's threads serve this subject and it starts no thread of
            // its own; Register also signals, so work queued later is picked up.
            if (Has(behaviors, RxQueueBehaviors.UseDequeuePool))
            {
                QueuePool.Register(this);
                return;
            }

            // Low priority always gets one worker; otherwise degreeOfParallelism is raised to at
            // least 1, so 0 or -3 gives one thread and 4 gives four.
            var workers = DequeueOnLowPriority ? 1 : Math.Max(1, degreeOfParallelism);
            for (var i = 0; i < workers; i++)
            {
                // Background threads do not keep the process alive; each runs Dequeuing until the
                // subject is disposed.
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
            // A positive boundedCapacity selects a RecentConccurentQueue of that size; 0 or a
            // negative number selects an unbounded ConcurrentQueue.
            var collection = boundedCapacity > 0
                ? new RecentConccurentQueue<RxQueueItem<T>>(boundedCapacity)
                : (IProducerConsumerCollection<RxQueueItem<T>>)new ConcurrentQueue<RxQueueItem<T>>();
            return Create(collection, behaviors, degreeOfParallelism, name);
        }

        public static QueueSubject<T> Create(IProducerConsumerCollection<RxQueueItem<T>> collection,
            RxQueueBehaviors behaviors, int degreeOfParallelism, string name)
        {
            return new QueueSubject<T>(collection, behaviors, degreeOfParallelism, name);
        }

        #endregion

        private static bool Has(RxQueueBehaviors behaviors, RxQueueBehaviors behavior)
        {
            // True only when every bit of behavior is set, so a combined flag needs all of its
            // parts.
            return (behaviors & behavior) == behavior;
        }

        private bool DequeueOnLowPriority
        {
            get { return Has(_behaviors, RxQueueBehaviors.DequeueOnLowPriority); }
        }

        private bool IsDrained
        {
            // Both parts matter: the queue can be empty while a batch is still publishing the
            // items it took.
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
            // The flag is set before signalling so the woken worker already sees it; values
            // already queued are still published before completion.
            _addingCompleted = true;
            SignalWork();
        }

        /// <summary>
        /// Blocks until the queue is drained (or the subject disposed).
        /// </summary>
        public void WaitWhileWorking()
        {
            // Returns at once if the subject is already disposed or drained.
            while (!_isDisposed && !IsDrained)
            {
                // Reset before rechecking, so a Set from a batch that drains in between is not
                // lost; the timed wait also covers that gap.
                _syncWhenDrained.Reset();
                if (!IsDrained)
                {
                    _syncWhenDrained.Wait(DRAIN_CHECK_MILLISECONDS);
                }
            }
        }

        private void Dequeuing()
        {
            // The loop ends only after disposal; OnDispose sets the item event so that a waiting
            // worker gets back here.
            while (!_isDisposed)
            {
                WaitIfNoSubscribersRegistered();
                int count;
                // A full or partial batch loops straight back without waiting.
                if (TryDequeueBatch(BATCH_SIZE, out count))
                {
                    continue;
                }

                // Reset, then recheck, so an enqueue, CompleteAdding or dispose that lands between
                // the empty batch and the wait still wakes this worker; once adding is completed
                // it keeps looping until DequeueBatch disposes.
                _syncWhenItemAdded.Reset();
                if (_queue.IsEmpty && !_addingCompleted && !_isDisposed)
                {
                    _syncWhenItemAdded.Wait();
                }
            }
        }

        /// <summary>
        /// Publishes up to batchSize values; once the queue is drained after CompleteAdding, completes.
        /// Unless ConcurrentWorkers is set, the workers take turns: observers are called from one thread at a time.
        /// </summary>
        /// <returns>Whether any value was taken.</returns>
        private bool TryDequeueBatch(int batchSize, out int count)
        {
            // With ConcurrentWorkers the workers publish in parallel, without the lock.
            if (Has(_behaviors, RxQueueBehaviors.ConcurrentWorkers))
            {
                return DequeueBatch(batchSize, out count);
            }

            lock (_dequeueLock)
            {
                return DequeueBatch(batchSize, out count);
            }
        }

        private bool DequeueBatch(int batchSize, out int count)
        {
            count = 0;
            // Counted before the first take, so IsDrained cannot hold between a take and its
            // publish.
            Interlocked.Increment(ref _workingCount);
            try
            {
                RxQueueItem<T> item;
                // Stops at batchSize, on disposal, when no observer remains (values then wait in
                // the queue), or when the queue is empty.
                while (count < batchSize && !_isDisposed && ObserverCount != 0 && _queue.TryTake(out item))
                {
                    count++;
                    if (Has(_behaviors, RxQueueBehaviors.RaceConditionDetector))
                        DetectRace(item);
                    else
                        PublishItem(item);
                }
            }
            finally
            {
                Interlocked.Decrement(ref _workingCount);
            }

            // Only a pass that took nothing can report the drain. For example, with 250 values and
            // a batch of 100, passes take 100, 100 and 50, and the fourth, finding the queue empty
            // with no other batch running, sets the drained event.
            if (count == 0 && IsDrained)
            {
                _syncWhenDrained.Set();
                if (_addingCompleted)
                {
                    // observers get OnCompleted (or the error) on this dequeue thread
                    Dispose();
                }
            }
            // True tells the caller, Dequeuing or the pool, to come back without waiting.
            return count != 0;
        }

        /// <summary>
        /// Reports observers being called from several threads at once.
        /// </summary>
        private void DetectRace(RxQueueItem<T> item)
        {
            // A count above 1 means another thread is already publishing; the error is traced and
            // the item is still published.
            if (Interlocked.Increment(ref _publishingCount) > 1)
            {
                TraceSourceHelper.Error("QueueSubject '{0}': race condition, observers are called from several threads at once", _name);
            }
            try
            {
                PublishItem(item);
            }
            finally
            {
                Interlocked.Decrement(ref _publishingCount);
            }
        }

        private void PublishItem(RxQueueItem<T> item)
        {
            try
            {
                // A value enqueued with a captured ExecutionContext is published inside it, so the
                // observer runs under the enqueuing caller's context.
                if (item.EnqueueContext == null)
                    AtomicPublish(item.Data);
                else
                    ExecutionContext.Run(item.EnqueueContext, state => AtomicPublish(item.Data), null);
            }
            catch (Exception ex)
            {
                // The error is stored before Dispose so the dispose path reports it rather than a
                // plain completion.
                lock (_syncRoot)
                {
                    _error = ex;
                }

                Dispose();

                // Reported after disposing, so no further items from this queue are published.
                NotifyOperationException(QueueSubjectExceptionType.InternalEngine, "Publish failure", ex);
            }
        }

        private void AtomicPublish(T value)
        {
            // When the base Publish returns false the value goes back into the queue, unless the
            // subject has been disposed by then.
            if (!Publish(value))
            {
                if (!_isDisposed)
                    _queue.Enqueue(value);
            }
        }

        private void SignalWork()
        {
            // A pool member wakes the pool's event for its priority; otherwise the subject's own
            // event is set, skipped when it is already set.
            if (Has(_behaviors, RxQueueBehaviors.UseDequeuePool))
                QueuePool.Signal(this);
            else if (!_syncWhenItemAdded.IsSet)
                _syncWhenItemAdded.Set();
        }

        protected override void OnNextOccurs(T value)
        {
            // After CompleteAdding a value is dropped, or with ThrowIfAddedAfterCompleteAdding the
            // caller gets an InvalidOperationException.
            if (_addingCompleted)
            {
                if (Has(_behaviors, RxQueueBehaviors.ThrowIfAddedAfterCompleteAdding))
                    throw new InvalidOperationException("Value added after CompleteAdding");
                return;
            }

            _queue.Enqueue(value);
            SignalWork();
        }

        protected override void OnSubscribe(IObserver<T> observer)
        {
            // Wakes the workers so that values queued before this observer are published.
            SignalWork();
        }

        protected override void OnCompletedOccurs()
        {
            // With SwallowOnComplete, upstream completion is ignored and the subject keeps
            // accepting values.
            if (!Has(_behaviors, RxQueueBehaviors.SwallowOnComplete))
                CompleteAdding();
        }

        protected override void OnErrorOccurs(Exception error)
        {
            // With SwallowOnError the error is cleared and adding goes on; otherwise the error
            // ends adding like completion, after the queue drains.
            if (Has(_behaviors, RxQueueBehaviors.SwallowOnError))
                _error = null;
            else
                CompleteAdding();
        }

        protected override void OnDispose(bool disposing)
        {
            // Setting both events releases threads blocked in Dequeuing and WaitWhileWorking so
            // they see _isDisposed.
            _syncWhenItemAdded.Set();
            _syncWhenDrained.Set();
            _queue.Dispose();
        }

        #region IQueuePoolMember

        /// <summary>
        /// Key under which QueuePool holds this member.
        /// </summary>
        Guid IQueuePoolMember.Id
        {
            get { return _id; }
        }

        bool IQueuePoolMember.IsEmpty
        {
            get { return _queue.IsEmpty; }
        }

        bool IQueuePoolMember.TryDequeueBatch(int batchSize, out int count)
        {
            return TryDequeueBatch(batchSize, out count);
        }

        bool IQueuePoolMember.DequeueOnLowPriority
        {
            get { return DequeueOnLowPriority; }
        }

        bool IQueuePoolMember.AddingCompleted
        {
            get { return _addingCompleted; }
        }

        /// <summary>
        /// Lets the pool drop this member from its scan once it is disposed.
        /// </summary>
        bool IQueuePoolMember.Disposed
        {
            get { return _isDisposed; }
        }

        #endregion
    }
}
