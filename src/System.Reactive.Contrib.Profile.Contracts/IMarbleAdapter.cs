/*
 * Defines a WCF contract for sending marble notifications one way.
 */
using System.ServiceModel;

namespace System.Reactive.Contrib.Profile.Contracts
{
    /// <summary>
    /// The binding used for this contract must support queued delivery.
    /// </summary>
    [DeliveryRequirements(QueuedDeliveryRequirements = QueuedDeliveryRequirementsMode.Required)]
    [ServiceContract(Namespace = Constants.ServiceNamespace)]
    public interface IMarbleAdapter
    {
        /// <summary>
        /// One-way: the caller gets no reply from the service.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void Send(MarbleBase item);
    }
}
