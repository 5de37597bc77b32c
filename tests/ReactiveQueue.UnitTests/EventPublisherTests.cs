/*
 * Checks that a value published through the static EventPublisherHost reaches every observer
 * subscribed to GetEvent<int>(), with two Moq mocks acting as observers.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Contrib;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Moq;

namespace ReactiveQueue.UnitTests
{
    [TestClass]
    public class EventPublisherTests
    {
        [TestMethod]
        public void PublishEvent_DoesCatchByMultiSubscribers()
        {
            var subscriber1 = new Mock<IObserver<int>>();
            var subscriber2 = new Mock<IObserver<int>>();

            EventPublisherHost.GetEvent<int>().Subscribe(subscriber1.Object);
            EventPublisherHost.GetEvent<int>().Subscribe(subscriber2.Object);

            EventPublisherHost.Publish(10);

            // Verify with no Times argument passes when OnNext(10) was called at least once on
            // that mock.
            subscriber1.Verify(o => o.OnNext(10));
            subscriber2.Verify(o => o.OnNext(10));
        }
    }
}
