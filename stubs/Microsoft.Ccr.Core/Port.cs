// Stand-in for Microsoft.Ccr.Core (the Concurrency and Coordination Runtime), which no registry serves:
// only the members that the CCR sample calls, doing the real work.
using System.Collections.Generic;

namespace Microsoft.Ccr.Core
{
    /// <summary>
    /// Holds what is posted to it until a receiver is activated on it, then hands each message to the receiver.
    /// </summary>
    public class Port<T>
    {
        private readonly Queue<T> _messages = new Queue<T>();
        private Receiver<T> _receiver;

        public void Post(T message)
        {
            Receiver<T> receiver;
            lock (_messages)
            {
                receiver = _receiver;
                if (receiver == null)
                {
                    _messages.Enqueue(message);
                    return;
                }
                if (!receiver.Persist)
                {
                    _receiver = null;
                }
            }
            receiver.Deliver(message);
        }

        internal void Attach(Receiver<T> receiver)
        {
            lock (_messages)
            {
                while (_messages.Count > 0)
                {
                    receiver.Deliver(_messages.Dequeue());
                    if (!receiver.Persist)
                    {
                        return;
                    }
                }
                _receiver = receiver;
            }
        }
    }
}
