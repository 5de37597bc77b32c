/*
 * Bridges a CCR port to a reactive queue provider. Enqueue posts items to the payload port, and
 * StartDequeuing registers persistent receivers that run ProcessItem and ProcessException on a
 * private dispatcher queue backed by a one-thread dispatcher. StartDequeuing must run before any
 * item is processed, because both handlers use the provider it stores.
 */
using System;
using System.Reactive.Contrib.Concurrency;
using Microsoft.Ccr.Core;

namespace System.Reactive.Contrib.Ccr
{
    public class CcrPortAdapter<T> : IQueueAdapter<T>, IDisposable
    {
        private readonly bool _canOptimizeReceiver;
        private readonly Port<Exception> _exceptionPort;
        private readonly Port<T> _payloadPort;
        private readonly bool _shouldSignalEmptyQueue;
        private bool _isDisposed;
        private IReactiveQueueProvider<T> _reactiveQueueProvider;
        private readonly DispatcherQueue _dispatcherQueue = new DispatcherQueue("CcrPortAdapter DispatcherQueue",
                                                                                new Dispatcher(1,
                                                                                               "CcrPortAdapter Dispatcher"));

        public CcrPortAdapter()
            : this(new Port<T>(), true)
        {
            // Only this constructor turns on the optimized receiver path, and the port it creates
            // is not reachable from outside the adapter.
            _canOptimizeReceiver = true;
        }

        public CcrPortAdapter(PortSet<T, Exception> portSet)
            : this(portSet.P0, true)
        {
            // The exception port is set only here, so only this path wires ProcessException in
            // StartDequeuing.
            _exceptionPort = portSet.P1;
        }

        public CcrPortAdapter(Port<T> port, bool shouldSignalEmptyQueue = true)
        {
            _payloadPort = port;
            _shouldSignalEmptyQueue = shouldSignalEmptyQueue;
        }

        #region IQueueAdapter<T> Members

        public void Enqueue(T item)
        {
            _payloadPort.Post(item);
        }

        public void StartDequeuing(IReactiveQueueProvider<T> reactiveQueueProvider)
        {
            if (_isDisposed) return;
            _reactiveQueueProvider = reactiveQueueProvider;
            // This runs before any receiver is registered, so no item reaches ProcessItem until
            // the call returns.
            reactiveQueueProvider.WaitIfNoSubscribersRegistered();
            if (_canOptimizeReceiver)
            {
                Receiver<T> receiver = Arbiter.Receive(true, _payloadPort, ProcessItem);
                receiver.TaskQueue = _dispatcherQueue;
                ((IPortReceive)_payloadPort).RegisterReceiver(receiver);
                // The receiver is registered on the port directly rather than through
                // Arbiter.Activate, but its TaskQueue is still the dispatcher queue, so handlers
                // run there.
                _payloadPort.Mode = Arbiters.PortMode.OptimizedSingleReissueReceiver;
            }
            else
            {
                Arbiter.Activate(_dispatcherQueue, Arbiter.Receive(true, _payloadPort, ProcessItem));
            }

            if (_exceptionPort != null)
                Arbiter.Activate(_dispatcherQueue, Arbiter.Receive(true, _exceptionPort, ProcessException));
        }

        public void Dispose()
        {
            if (!_isDisposed)
            {
                _dispatcherQueue.Dispose();
                _dispatcherQueue.Dispatcher.Dispose();
                _isDisposed = true;
            }
        }

        #endregion

        protected void ProcessItem(T item)
        {
            _reactiveQueueProvider.OnPublish(item);
            // Count is read after publishing, so the empty signal fires only when no other handler
            // task is waiting on the dispatcher queue at that moment.
            if (_shouldSignalEmptyQueue && _dispatcherQueue.Count == 0) _reactiveQueueProvider.OnQueueIsEmpty();
        }

        protected void ProcessException(Exception exception)
        {
            _reactiveQueueProvider.OnError(exception);
        }
    }
}
