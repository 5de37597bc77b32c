/*
 * Sends profiling marbles to a WCF service through a client that is created lazily on first use.
 * Initialization pings the service and reports the endpoint URI, bulk sends start an asynchronous
 * call without waiting for it, and disposal closes the client before base cleanup.
 */
using System.Linq;
using System.Reactive.Contrib.Profiling.Contracts;
using System.ServiceModel;

namespace System.Reactive.Contrib.Profiling.Proxies
{
    public partial class ProfileWcfQueuedProxy : ProfileProxyBase
    {
        
        public override string Kind { get { return KIND; } }
        public override bool IsAsync { get { return true; } }
        
        class QueueFactory : ClientBase<IProfileServiceAdapterAsync> {
        public void Send(MarbleBase[] item) { 
// No callback or state is passed, so the call returns without waiting for the send to complete.
Channel.BeginSend(item, null, null);
}
        public void Ping() { 
((IProfileServiceAdapter)Channel).Ping();
}
}

        protected override void BulkSend(System.Collections.Generic.IEnumerable<MarbleBase> items) {
            // The sequence is copied to an array because the service contract takes an array.
            _proxy.Value.Send(items.ToArray()); 
        }
        
        protected override string OnInitialize() { 
            _proxy.Value.Ping();
            return _proxy.Value.Endpoint.Address.Uri.AbsoluteUri;
        }
        
        protected override void Dispose(bool disposed) { 
            _proxy.Value.Close();
            base.Dispose(disposed);
        }
        public static ProfileWcfQueuedProxy Create() { 
            return new ProfileWcfQueuedProxy();
        }
        Lazy<QueueFactory> _proxy;
        
        public ProfileWcfQueuedProxy() {
            _proxy = new Lazy<QueueFactory>(() => new QueueFactory());
        }
    }
}
