/*
 * Forwards each marble through a WCF client built on ClientBase, whose parameterless constructor
 * reads the endpoint from configuration.
 */
using System.Reactive.Contrib.Profile.Contracts;
using System.Collections.Concurrent;
using System.ServiceModel;

namespace RxVisual
{
    public class MarbleQueueServiceAdapter : IMarbleAdapter
    {
        private const string URI = "net.msmq://localhost/private/ixnotec/RxVisual";
        private QueueFactory _proxy;

        public MarbleQueueServiceAdapter()
        {
            _proxy = new QueueFactory();
        }

        public void Send(MarbleBase item)
        {
            // a faulted client fails every call: a new one takes its place
            if (_proxy.State == CommunicationState.Faulted)
            {
                // Abort is used because Close on a faulted channel throws.
                _proxy.Abort();
                _proxy = new QueueFactory();
            }
            // Send failures are not caught here, so they reach the caller, which logs them.
            _proxy.Send(item);
        }

        private class QueueFactory : ClientBase<IMarbleAdapter>, IMarbleAdapter
        {
            public void Send(MarbleBase item)
            {
                Channel.Send(item);
            }
        }
    }
}
