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
