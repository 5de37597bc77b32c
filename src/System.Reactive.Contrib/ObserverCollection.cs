/*
 * Keeps a locked list of observers plus an array snapshot that readers take without locking, and
 * every change rebuilds that snapshot under _syncRoot. An ITunnellingObserver counts as its own
 * ObserverCount rather than as one. It is left out of the snapshot while that count is zero, and
 * its count-change event triggers a recount and rebuild. A manual-reset event is set when
 * subscribers appear and reset when the list empties. WaitIfNoSubscribersRegistered blocks on it
 * until then, and cancelling the token disposes the collection.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace System.Reactive.Contrib
{
    internal class ObserverCollection<T> : IEnumerable<IObserver<T>>, IDisposable, IObserversSnapshotProvider<T>
    {
        private bool _isDisposed;
        private readonly object _syncRoot = new object();
        private readonly List<IObserver<T>> _observers = new List<IObserver<T>>();
        private IObserver<T>[] _observersSnapshot = new IObserver<T>[0];

        private readonly List<ITunnellingObserver> _tunnelling = new List<ITunnellingObserver>();
        private readonly ManualResetEventSlim _syncNoSubscriberEvent = new ManualResetEventSlim(false);
        /// <summary>
        /// Cached result of Count; NO_COUNT (-1) marks it stale, and every mutation writes NO_COUNT
        /// so the next read recomputes under the lock.
        /// </summary>
        private int _count = NO_COUNT;
        const int NO_COUNT = -1;

        private CancellationToken _cancelToken;

        public ObserverCollection(CancellationToken cancelToken)
        {
            _cancelToken = cancelToken;
        }

        public int Count
        {
            get
            {
                // Fast path reads the cache without locking; it is checked again inside the lock
                // because another thread may have recomputed it meanwhile.
                if (_count != NO_COUNT)
                {
                    return _count;
                }

                lock (_syncRoot)
                {
                    if (_count != NO_COUNT)
                    {
                        return _count;
                    }

                    var count = _observers.Count;

                    // Count Tunelling differently - each Tunelling observer manages 
                    // its own collection of named observers
                    count -= _tunnelling.Count;
                    // Example: three observers, one of them tunnelling with five inner observers,
                    // gives 3 - 1 + 5 = 7.
                    count += _tunnelling.Select(tunnel => tunnel.ObserverCount).Sum();

                    Interlocked.Exchange(ref _count, count);
                }

                return _count;
            }
        }

        public WaitHandle SyncHandle
        {
            get { return _syncNoSubscriberEvent.WaitHandle; }
        }

        public bool IsEmpty
        {
            // Because Count uses tunnelling inner counts, a collection holding only a tunnelling
            // observer with zero inner observers is empty.
            get { return Count <= 0; }
        }

        public void WaitIfNoSubscribersRegistered()
        {
            try
            {
                // Returns once Add, a tunnelling count change or Dispose sets the event;
                // cancelling the token disposes the collection instead.
                _syncNoSubscriberEvent.Wait(_cancelToken);
            }
            catch (OperationCanceledException)
            {
                // operation has been cancelled and disposed
                if (!_isDisposed)
                {
                    Dispose();
                }
            }
        }

        public int Add(IObserver<T> observer)
        {
            int count;
            lock (_syncRoot)
            {
                _observers.Add(observer);
                _count = NO_COUNT;

                var tunnel = observer as ITunnellingObserver;

                if (tunnel != null)
                {
                    tunnel.ObserverCountChanged += OnTunnellingObserverCountChangedHandler;
                    _tunnelling.Add(tunnel);
                }

                CreateSnapshot();

                // Count is recomputed here because _count was just reset, so adding a tunnelling
                // observer with no inner observers does not wake waiters.
                if (Count != 0)
                {
                    _syncNoSubscriberEvent.Set();
                }
                // Returns the raw list size, not the effective Count.
                count = _observers.Count;                
            }

            return count;
        }

        public int Remove(IObserver<T> observer)
        {
            int count;
            lock (_syncRoot)
            {
                try
                {
                    var tunnel = observer as ITunnellingObserver;

                    if (tunnel != null)
                    {
                        tunnel.ObserverCountChanged -= OnTunnellingObserverCountChangedHandler;
                        _tunnelling.Remove(tunnel);
                    }

                    _observers.Remove(observer);
                    _count = NO_COUNT;
                    CreateSnapshot();
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    // reset no observer registered event
                    if (!_isDisposed && _observers.Count == 0)
                    {
                        // Uses the raw list size, and skips the reset after disposal because
                        // Dispose sets the event and then disposes it.
                        _syncNoSubscriberEvent.Reset();
                    }
                }
                count = _observers.Count;
            }

            return count;
        }

        public IObserver<T>[] TakeSnapshot()
        {
            // Returns the shared array itself; it is replaced on each change rather than mutated,
            // so callers must not write into it.
            return _observersSnapshot;
        }

        private void CreateSnapshot()
        {
            IObserver<T>[] observersSnapshot = null;
            // Monitor locks are re-entrant, so Add, Remove and Dispose can call this while already
            // holding _syncRoot.
            lock (_syncRoot)
            {
                if (!_isDisposed)
                {
                    var observersSnapshotEnum = _observers
                        .Select(observer => new {
                            observer,
                            tunnelling = observer as ITunnellingObserver
                        })
                        .Where(e => e.tunnelling == null ||
                                    e.tunnelling.ObserverCount != 0)
                        .Select(e => e.observer);

                    observersSnapshot =
                        observersSnapshotEnum
                         .ToArray();                    
                }
            }

            // After disposal the snapshot becomes an empty array, so readers see no observers.
            if (observersSnapshot == null)
            {
                observersSnapshot = new IObserver<T>[0];
            }

            // Swaps the snapshot in atomically, so a reader sees either the old array or the new
            // one.
            Interlocked.Exchange(ref _observersSnapshot, observersSnapshot);
        }

        private void OnTunnellingObserverCountChangedHandler(object sender, EventArgs e)
        {
            // The event is set when the count is non-zero but never reset here when a tunnelling
            // count drops to zero.
            _count = NO_COUNT;
            CreateSnapshot();

            if (Count != 0)
            {
                _syncNoSubscriberEvent.Set();
            }
        }

        #region Implementation of all flavours of IEnumerable

        IEnumerator<IObserver<T>> IEnumerable<IObserver<T>>.GetEnumerator()
        {
            return _observers.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _observers.GetEnumerator();
        }

        #endregion

        #region Implementation of IDisposable

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            Dispose(true);
        }

        private void Dispose(Boolean disposing)
        {
            lock (_syncRoot)
            {
                // Makes disposal idempotent, so the finalizer or a second Dispose call does
                // nothing.
                if (_isDisposed) return;
                _isDisposed = true;
                foreach (var tunnel in _tunnelling)
                {
                    tunnel.ObserverCountChanged -= OnTunnellingObserverCountChangedHandler;
                }
                _tunnelling.Clear();
                _observers.Clear();
                _count = NO_COUNT;
                CreateSnapshot();
            }

            // The event is set before disposal so that any thread blocked in
            // WaitIfNoSubscribersRegistered is released.
            _syncNoSubscriberEvent.Set();
            _syncNoSubscriberEvent.Dispose();
        }

        ~ObserverCollection()
        {
            Dispose(false);
        }

        #endregion
    }
}
