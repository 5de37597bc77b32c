// Stand-in for Microsoft.Ccr.Core (the Concurrency and Coordination Runtime), which no registry serves:
// only the members that the CCR sample calls, doing the real work.
using System;

namespace Microsoft.Ccr.Core
{
    public static class Arbiter
    {
        /// <summary>
        /// A receiver of the port's messages: once activated, each message (only the first, unless persist)
        /// runs the handler on the dispatcher queue.
        /// </summary>
        public static Receiver<T> Receive<T>(bool persist, Port<T> port, Action<T> handler)
        {
            return new Receiver<T>(persist, port, handler);
        }

        public static void Activate(DispatcherQueue dispatcherQueue, params ReceiverTask[] tasks)
        {
            foreach (var task in tasks)
            {
                task.Activate(dispatcherQueue);
            }
        }
    }

    public abstract class ReceiverTask
    {
        internal abstract void Activate(DispatcherQueue dispatcherQueue);
    }

    public class Receiver<T> : ReceiverTask
    {
        private readonly Port<T> _port;
        private readonly Action<T> _handler;
        private DispatcherQueue _dispatcherQueue;

        internal Receiver(bool persist, Port<T> port, Action<T> handler)
        {
            Persist = persist;
            _port = port;
            _handler = handler;
        }

        internal bool Persist { get; private set; }

        internal override void Activate(DispatcherQueue dispatcherQueue)
        {
            _dispatcherQueue = dispatcherQueue;
            _port.Attach(this);
        }

        internal void Deliver(T message)
        {
            _dispatcherQueue.Enqueue(() => _handler(message));
        }
    }
}
