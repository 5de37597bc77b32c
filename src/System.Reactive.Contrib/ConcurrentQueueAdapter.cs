/*
 * Buffers items in a concurrent queue and drains them on one blocking loop, handing each item to
 * the provider's OnPublish. Enqueue adds an item and sets an event that wakes the loop. When the
 * queue runs dry, the loop calls OnQueueIsEmpty, waits for a subscriber, then blocks on that event
 * until the next Enqueue or Dispose. StartDequeuing does not return until disposal, so
 * ReactiveQueue runs it on a long-running task. Dispose raises the flag under a lock, sets the
 * event so a blocked loop can exit, then disposes the event.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace System.Reactive.Contrib
{
    internal class ConcurrentQueueAdapter<T> : IQueueAdapter<T>
    {
        private readonly object _syncRoot = new object();
        private readonly ConcurrentQueue<T> _queue = new ConcurrentQueue<T>();
        /// <summary>
        /// Written only inside Dispose under _syncRoot; the loop reads it without the lock, before
        /// each item and before each wait.
        /// </summary>
        private bool _isDisposed = false;

        /// <summary>
        /// Signalled when an item is queued 
        /// </summary>
        private ManualResetEventSlim _syncWhenQueueIsEmpty = new ManualResetEventSlim(false);

        #region IQueueAdapter<T> Members

        void IQueueAdapter<T>.Enqueue(T item)
        {
            // The item is added before Set, so a loop woken by Set finds it on its next
            // TryDequeue.
            _queue.Enqueue(item);
            _syncWhenQueueIsEmpty.Set();
        }

        void IQueueAdapter<T>.StartDequeuing(IReactiveQueueProvider<T> reactiveQueue)
        {
            while (!_isDisposed)
            {
                T item;
                while (_queue.TryDequeue(out item))
                {
                    // A dequeued item is dropped if disposal happens mid-drain.
                    if (_isDisposed) return;

                    try
                    {
                        // Exceptions from the subscriber wait are only logged, and the item is
                        // still published.
                        reactiveQueue.WaitIfNoSubscribersRegistered();
                    }
                    catch (Exception ex)
                    {
                        if (Debugger.IsAttached)
                        {
                            Debugger.Break();
                        }
                        Debug.WriteLine(ex.ToString());
                    }
                    // In ReactiveQueue, a value published with no observers present is re-enqueued
                    // through Enqueue.
                    reactiveQueue.OnPublish(item);
                }

                // queue is empty now
                try
                {
                    reactiveQueue.OnQueueIsEmpty();
                    reactiveQueue.WaitIfNoSubscribersRegistered();
                    // Wait returns after Enqueue or Dispose sets the event; Reset re-arms it for
                    // the next empty queue. Both are skipped once disposed, because Dispose
                    // disposes the event.
                    if (!_isDisposed)
                        _syncWhenQueueIsEmpty.Wait();
                    if (!_isDisposed)
                        _syncWhenQueueIsEmpty.Reset();
                }
                catch (ThreadAbortException ex)
                {
                    Debug.WriteLine(ex.ToString());
                    if (Debugger.IsAttached)
                    {
                        Debugger.Break();
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and the outer loop runs again, so one failure does not
                    // stop dequeuing.
                    Debug.WriteLine(ex.ToString());
                    if (Debugger.IsAttached)
                    {
                        Debugger.Break();
                    }
                }
            }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // Finalization is suppressed before disposing, so the finalizer never repeats this
            // work.
            GC.SuppressFinalize(this);
            Dispose(true);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources. 
        /// </summary>
        private void Dispose(bool disposing)
        {
            // The lock makes the body run once, even when Dispose calls race each other.
            lock (_syncRoot)
            {
                if (_isDisposed)
                    return;

                _isDisposed = true;
            }

            try
            {
                // Setting the event wakes a loop blocked in Wait so it sees _isDisposed and exits;
                // the yield gives it a chance to run before the event is disposed.
                _syncWhenQueueIsEmpty.Set();
                Thread.Yield();

                _syncWhenQueueIsEmpty.Dispose();
            }
            catch (Security.SecurityException ex)
            {
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }
                Debug.WriteLine(ex.ToString());
                // Rethrown only for an explicit Dispose; on the finalizer path the error is logged
                // and swallowed.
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

        /// <summary>
        /// Runs only when Dispose was never called, and disposes with disposing false so errors are
        /// not thrown.
        /// </summary>
        ~ConcurrentQueueAdapter()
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
