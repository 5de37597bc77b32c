/*
 * Base for subjects that fan each value out to the observers held in an ObserverCollection.
 * Incoming IObserver calls are forwarded to virtual hooks; ReactiveQueue queues values in
 * OnNextOccurs and later calls Publish from its dequeue loop. Subscribe can wrap an observer in a
 * WeakObserver and returns a disposable bound to UnsubscribeCallback. _error is read and written
 * under _syncRoot, and _isDisposed is set once. Dispose runs once: it sends each observer
 * OnCompleted, or OnError with the stored error, then disposes the collection, then calls
 * OnDispose.
 */
using System.Diagnostics;
using System.Reactive.Subjects;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace System.Reactive.Contrib
{
    public abstract class SubjectBase<T> : ISubject<T>, IDisposable
    {
        /// <summary>
        /// May be null, in which case NotifyOperationException does nothing.
        /// </summary>
        protected readonly Action<QueueSubjectInternalException> _operationFailureCallback;
        protected readonly object _syncRoot = new object();
        private readonly ObserverCollection<T> _observers;
        /// <summary>
        /// Set once, under _syncRoot, in Dispose; the publish and OnNext paths read it without the
        /// lock.
        /// </summary>
        protected bool _isDisposed = false;
        /// <summary>
        /// When true, plain Subscribe also wraps observers weakly.
        /// </summary>
        protected bool _enforceWeakSubscription = false;
        /// <summary>
        /// When non-null at disposal, observers receive OnError with this value instead of
        /// OnCompleted.
        /// </summary>
        protected Exception _error;
        protected readonly ConcurrentPublicationBehavior _concurrentPublicationBehavior;

        protected SubjectBase(ConcurrentPublicationBehavior concurrentPublicationBehavior,
            Action<QueueSubjectInternalException> operationFailureCallback = null)
        {
            _concurrentPublicationBehavior = concurrentPublicationBehavior;
            _observers = new ObserverCollection<T>(CancellationToken.None);
            _operationFailureCallback = operationFailureCallback;
        }

        public int ObserverCount
        {
            get { return _observers.Count; }
        }

        /// <summary>
        /// Passed to every WeakObserver and UnsubscribeDisposable. On failure the error is stored
        /// and the subject is disposed, so observers get OnError with that error before the failure
        /// callback is notified.
        /// </summary>
        private void UnsubscribeCallback(IObserver<T> observer)
        {
            try
            {
                _observers.Remove(observer);
                OnUnsubscribe(observer);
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

                NotifyOperationException(QueueSubjectExceptionType.DuringUnsubscribe, "Unsubscribe failure", ex);
            }
        }

        protected void NotifyOperationException(QueueSubjectExceptionType failureSource, string message, Exception innerException)
        {
            if (_operationFailureCallback != null)
            {
                var ex = new QueueSubjectInternalException(failureSource, message, innerException);
                _operationFailureCallback(ex);
            }
        }

        /// <summary>
        /// Iterates a snapshot, so subscription changes during callbacks do not disturb the loop.
        /// An exception from one observer is logged, and later observers are still notified.
        /// </summary>
        protected void PublishCompleteOrError()
        {
            var snapshot = _observers.TakeSnapshot();
            Exception lastError;
            lock (_syncRoot)
            {
                lastError = _error;
            }

            foreach (var observer in snapshot)
            {
                try
                {
                    if (lastError == null)
                        observer.OnCompleted();
                    else
                        observer.OnError(lastError);
                }
                catch (Exception ex)
                {
                    if (Debugger.IsAttached)
                    {
                        Debugger.Break();
                    }
                    Debug.WriteLine(ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns true once disposed, or after delivering to every observer. With zero observers
        /// on a live subject it returns false, and ReactiveQueue.AtomicPublish re-enqueues the
        /// value.
        /// </summary>
        protected bool Publish(T value)
        {
            if (_isDisposed) return true;

            var snapshot = _observers.TakeSnapshot();
            if (snapshot.Length == 0)
            {
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }
                return _isDisposed;
            }

            foreach (var observer in snapshot)
            {
                try
                {
                    // With ASyncPerSubscriber each OnNext runs on its own task, and its exceptions
                    // never reach this catch. Otherwise OnNext runs inline, and a throw skips the
                    // remaining observers.
                    if (_concurrentPublicationBehavior == ConcurrentPublicationBehavior.ASyncPerSubscriber)
                        Task.Factory.StartNew(() => observer.OnNext(value));
                    else
                        observer.OnNext(value);
                }
                catch (Exception ex)
                {
                    if (Debugger.IsAttached)
                    {
                        Debugger.Break();
                    }
                    Debug.WriteLine(ex.ToString());
                    throw;
                }
            }
            return true;
        }

        #region ISubject<T> Members

        public IDisposable WeakSubscribe(IObserver<T> observer)
        {
            return Subscribe(observer, true);
        }

        /// <summary>
        /// Does nothing once disposed. Errors are logged and swallowed, so the dequeue loop
        /// proceeds.
        /// </summary>
        protected void WaitIfNoSubscribersRegistered()
        {
            if (_isDisposed) return;

            try
            {
                _observers.WaitIfNoSubscribersRegistered();
            }
            catch (Exception ex)
            {
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }
                Debug.WriteLine(ex.ToString());
            }
        }

        protected virtual void OnUnsubscribe(IObserver<T> observer)
        { }
        protected virtual void OnSubscribe(IObserver<T> observer)
        { }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            return Subscribe(observer, _enforceWeakSubscription);
        }

        /// <summary>
        /// The disposable wraps the same instance that is added, weak wrapper included, so the
        /// later removal matches it.
        /// </summary>
        private IDisposable Subscribe(IObserver<T> observer, bool useWeakSubscription)
        {
            if (useWeakSubscription)
                observer = new WeakObserver<T>(observer, UnsubscribeCallback);

            var disposable = new UnsubscribeDisposable<T>(observer, UnsubscribeCallback);
            _observers.Add(observer);
            OnSubscribe(observer);
            return disposable;
        }

        protected virtual void OnErrorOccurs(Exception error)
        { }

        protected virtual void OnCompletedOccurs()
        { }

        protected virtual void OnNextOccurs(T value)
        { }

        /// <summary>
        /// Does not check _isDisposed and does not dispose; only the hook runs.
        /// </summary>
        void IObserver<T>.OnCompleted()
        {
            OnCompletedOccurs();
        }

        void IObserver<T>.OnError(Exception error)
        {
            if (_isDisposed) return;
            // Stores the error without disposing; observers see it only when Dispose runs. The
            // hook runs while the lock is held.
            lock (_syncRoot)
            {
                _error = error;
                OnErrorOccurs(error);
            }
        }

        void IObserver<T>.OnNext(T value)
        {
            // Values arriving after disposal are dropped.
            if (_isDisposed) return;
            OnNextOccurs(value);
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            Dispose(true);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources. 
        /// </summary>
        private void Dispose(bool disposing)
        {
            // Makes disposal run once; a second call, or the finalizer after it, returns here.
            lock (_syncRoot)
            {
                if (_isDisposed)
                    return;

                _isDisposed = true;
            }

            try
            {
                // inform observers first - then unsubscribe
                PublishCompleteOrError();

                try
                {
                    _observers.Dispose();
                }
                catch (SecurityException ex)
                {
                    if (Debugger.IsAttached)
                    {
                        Debugger.Break();
                    }
                    Debug.WriteLine(ex.ToString());
                    // When disposing, the rethrow also skips OnDispose, and the outer catch logs
                    // the error again and rethrows it.
                    if (disposing)
                        throw;
                }
                catch (Exception ex)
                {
                    if (Debugger.IsAttached)
                    {
                        Debugger.Break();
                    }
                    Debug.WriteLine(ex.ToString());
                    if (disposing)
                        throw;
                }

                // Runs last, after observers are told and the collection is disposed.
                // ReactiveQueue's override disposes its queue adapter here.
                OnDispose(disposing);
            }
            catch (SecurityException ex)
            {
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }
                Debug.WriteLine(ex.ToString());
                if (disposing)
                    throw;
            }
            catch (Exception ex)
            {
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }
                Debug.WriteLine(ex.ToString());
                if (disposing)
                    throw;
            }
        }

        protected virtual void OnDispose(bool disposing)
        { }

        /// <summary>
        /// Reached only when Dispose was never called, since Dispose suppresses finalization;
        /// errors are logged, not rethrown.
        /// </summary>
        ~SubjectBase()
        {
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
            Dispose(false);
        }


        #endregion
    }
}
