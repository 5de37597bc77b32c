/*
 * A subscription handle that passes its observer to an unsubscribe callback when disposed; the
 * callback is exchanged with null, so however many calls or threads dispose it, the callback runs
 * at most once.
 */
using System.Threading;

namespace System.Reactive.Contrib
{
    /// <summary>
    /// A subscription: disposing it hands its observer to the unsubscribe callback (once).
    /// </summary>
    internal class UnsubscribeDisposable<T> : IDisposable
    {
        private readonly IObserver<T> _observer;
        private Action<IObserver<T>> _unsubscribeCallback;

        public UnsubscribeDisposable(IObserver<T> observer, Action<IObserver<T>> unsubscribeCallback)
        {
            _observer = observer;
            _unsubscribeCallback = unsubscribeCallback;
        }

        public void Dispose()
        {
            // Later Dispose calls find null and do nothing.
            var unsubscribeCallback = Interlocked.Exchange(ref _unsubscribeCallback, null);
            if (unsubscribeCallback != null)
            {
                unsubscribeCallback(_observer);
            }
        }
    }
}
