/*
 * Wraps an observer in a WeakReference so that a subscription does not keep it alive; each
 * notification looks the observer up and forwards only while it lives. The first lookup that finds
 * it collected hands this wrapper to the dispose callback, so the owner can remove the wrapper,
 * and the callback is swapped out atomically so it runs at most once across threads.
 */
using System.Threading;

namespace System.Reactive.Contrib
{
    /// <summary>
    /// Holds its observer by a weak reference: once the observer is collected, notifications stop
    /// and the dispose callback runs (once).
    /// </summary>
    internal class WeakObserver<T> : IObserver<T>
    {
        /// <summary>
        /// Weak, so something else must hold the observer for notifications to keep arriving.
        /// </summary>
        private readonly WeakReference _observer;
        private Action<IObserver<T>> _disposeCallback;

        public WeakObserver(IObserver<T> observer, Action<IObserver<T>> disposeCallback)
        {
            _observer = new WeakReference(observer);
            _disposeCallback = disposeCallback;
        }

        private IObserver<T> Observer
        {
            get
            {
                var observer = (IObserver<T>)_observer.Target;
                if (observer == null)
                {
                    // The exchange to null makes only the first thread that sees the collected
                    // observer run the callback.
                    var disposeCallback = Interlocked.Exchange(ref _disposeCallback, null);
                    if (disposeCallback != null)
                    {
                        disposeCallback(this);
                    }
                }
                return observer;
            }
        }

        public void OnNext(T value)
        {
            // Read once into a local so the observer cannot be collected between the null check
            // and the call.
            var observer = Observer;
            if (observer != null) observer.OnNext(value);
        }

        public void OnError(Exception error)
        {
            var observer = Observer;
            if (observer != null) observer.OnError(error);
        }

        public void OnCompleted()
        {
            var observer = Observer;
            if (observer != null) observer.OnCompleted();
        }
    }
}
