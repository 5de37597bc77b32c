using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace System.Reactive.Contrib
{
    /// <summary>
    /// You can definitely process the ordered queue data in the relative timing while subscribing multi observers at any time.
    /// Otherwise, for instance, you want to process the dequeued data only in the queue which has some key phrase.
    /// 
    /// You simply feed the below modules. 
    /// 
    /// Enqueuing Module: _reactiveQueue.OnNext(message);
    /// 
    /// Processing Module1: _reactiveQueue.Subscribe(message); ...
    /// 
    /// Processing Module100( the massage has KEYPHRASE1 case ): _reactiveQueue.Subscribe(message); ...
    /// 
    /// Processing Module200( the massage has KEYPHRASE2 case ): _reactiveQueue.Subscribe(message); 
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ReactiveQueue<T> : SubjectBase<T>, IReactiveQueueProvider<T>
    {
        /// <summary>
        /// Every enqueue bumps the counter until it reaches this value, and the next enqueue resets
        /// it to zero and yields the thread. With 10, the producer therefore yields on every 11th
        /// enqueue, which gives the dequeuer a chance to run.
        /// </summary>
        private const int YIELD_AFTER_ENQUEUE = 10;
        private readonly IQueueAdapter<T> _queue;
        private int _enqueueYieldCount = 0;
        /// <summary>
        /// Set when the dequeuer finds the queue empty and reset on every enqueue. It starts unset,
        /// so a WaitWhileWorking call made before the first empty-queue signal blocks until that
        /// signal arrives or the queue is disposed.
        /// </summary>
        private ManualResetEventSlim _syncWhileWorkingHandle = new ManualResetEventSlim(false);
        private ReactiveQueue(IQueueAdapter<T> queue, ConcurrentPublicationBehavior concurrentPublicationBehavior,
            Action<QueueSubjectInternalException> operationFailureCallback = null)
            :base(concurrentPublicationBehavior, operationFailureCallback)
        {
            _queue = queue;
            // The dequeue loop starts at once on its own long-running task, with this instance as
            // its provider. Values enqueued before anyone subscribes wait in the queue.
            Task.Factory.StartNew(Dequeuing, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Internal ConcurrentQueue based Reactive queue.
        /// Basically, Sync publishing is enough.
        /// Since your IObserver Subscribers might be spending a lot of times to process OnNext events,
        /// you can use ASyncPerSubscriber. 
        /// </summary>
        public static ReactiveQueue<T> CreateConcurrentQueue(ConcurrentPublicationBehavior concurrentPublicationBehavior = ConcurrentPublicationBehavior.Sync,
            Action<QueueSubjectInternalException> operationFailureCallback = null)
        {
            return Create(new ConcurrentQueueAdapter<T>(), concurrentPublicationBehavior, operationFailureCallback);
        }

        /// <summary>
        /// External queue compatible with IQueueAdapter. 
        /// Basically, Sync publishing is enough.
        /// Since your IObserver Subscribers might be spending a lot of times to process OnNext events,
        /// you can use ASyncPerSubscriber. 
        /// </summary>
        public static ReactiveQueue<T> Create(IQueueAdapter<T> queue,
            ConcurrentPublicationBehavior concurrentPublicationBehavior = ConcurrentPublicationBehavior.Sync,
            Action<QueueSubjectInternalException> operationFailureCallback = null)
        {
            return new ReactiveQueue<T>(queue, concurrentPublicationBehavior, operationFailureCallback);
        }

        /// <summary>
        /// Blocks with no time limit until the dequeuer reports the queue empty or the queue is
        /// disposed.
        /// </summary>
        public void WaitWhileWorking()
        {
            WaitWhileWorking(TimeSpan.Zero);
        }

        /// <summary>
        /// TimeSpan.Zero means "no limit" here, not "don't wait". The result of Wait(timeout) is
        /// discarded, so the caller cannot tell a timeout from a drained queue.
        /// </summary>
        public void WaitWhileWorking(TimeSpan timeout)
        {
            if (timeout == TimeSpan.Zero)
                _syncWhileWorkingHandle.Wait();
            else
                _syncWhileWorkingHandle.Wait(timeout);
        }

        /// <summary>
        /// Goes through OnNext, so a value enqueued after disposal is dropped without an error.
        /// </summary>
        public void Enqueue(T value)
        {
            ((IObserver<T>)this).OnNext(value);
        }

        /// <summary>
        /// Dequeue actions and publish actions work synchronously in single thread. :-) 
        /// </summary>
        private void Dequeuing()
        {
            try
            {
                // Any exception other than a thread abort ends dequeuing for good. The error is
                // recorded, the subject is disposed so observers get OnError with it, and the
                // failure is then passed to the callback.
                _queue.StartDequeuing(this);
            }
            catch (ThreadAbortException)
            {
                Debug.WriteLine("### ThreadAbortException");
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }
            }
            catch (Exception ex)
            {
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }
                // _error must be set before Dispose, because Dispose reads it to choose between
                // OnError and OnCompleted.
                lock (_syncRoot)
                {
                    _error = ex;
                }

                Dispose();

                NotifyOperationException(QueueSubjectExceptionType.QueueAdapter, "Dequeue failure", ex);
            }
        }

        void IReactiveQueueProvider<T>.OnPublish(T value)
        {
            try
            {
                // In Async mode each value is published on its own task, so delivery order across
                // values is not kept. A failure there only reaches the callback; unlike the
                // synchronous path, it neither records the error nor disposes.
                if (_concurrentPublicationBehavior == ConcurrentPublicationBehavior.Async)
                    Task.Factory.StartNew(@val => AtomicPublish((T) @val), value)
                        .ContinueWith(tsk => NotifyOperationException(QueueSubjectExceptionType.InternalEngine, "Publish failure", tsk.Exception.InnerException),
                            TaskContinuationOptions.OnlyOnFaulted);
                else
                    AtomicPublish(value);
            }
            catch (Exception ex)
            {
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }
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
            // Publish returns false only when nobody is subscribed and the subject is not
            // disposed. The value then goes back into the queue to be retried, behind anything
            // enqueued meanwhile.
            if (!Publish(value))
            {
                if (!_isDisposed)
                    _queue.Enqueue(value);
            }
        }

        void IReactiveQueueProvider<T>.OnQueueIsEmpty()
        {
            _syncWhileWorkingHandle.Set();
            Thread.Yield();
        }

        void IReactiveQueueProvider<T>.WaitIfNoSubscribersRegistered()
        {
            WaitIfNoSubscribersRegistered();
        }

        void IReactiveQueueProvider<T>.OnError(Exception error)
        {
            ((IObserver<T>)this).OnError(error);
        }

        protected override void OnNextOccurs(T value)
        {
            // Reset comes before the enqueue so that a waiter cannot see "empty" while the new
            // value is still pending.
            _syncWhileWorkingHandle.Reset();
            _queue.Enqueue(value);
            if (_enqueueYieldCount < YIELD_AFTER_ENQUEUE)
                Interlocked.Increment(ref _enqueueYieldCount);
            else
            {
                Interlocked.Exchange(ref _enqueueYieldCount, 0);
                Thread.Yield();
            }
        }

        protected override void OnDispose(bool disposing)
        {
            // Set before disposing the handle so that threads blocked in WaitWhileWorking are
            // released.
            _syncWhileWorkingHandle.Set();
            _syncWhileWorkingHandle.Dispose();
            _queue.Dispose();
        }
    }
}
