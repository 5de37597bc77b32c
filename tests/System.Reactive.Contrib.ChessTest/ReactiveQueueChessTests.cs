/*
 * Tests that a value enqueued while an observer subscribes on another thread still reaches that
 * observer. Subscription and enqueue run together, the test waits for the queue to finish, and
 * then it verifies delivery.
 */
using System.Reactive.Contrib;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using System.Reactive;
using Moq;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace System.Reactive.Contrib.ChessTest
{
    [TestClass]
    public class ReactiveQueueChessTests
    {
        [TestProperty("ChessDebug", "true")]
        [TestMethod]
        public void Enqueue_WithSubscribers_PushesValues()
        {
            var observerMock = new Mock<IObserver<int>>();

            var rxQueue = QueueSubject<int>.Create(RxQueueBehaviors.None);
            try
            {
                // Either call may run first, so the test expects OnNext(10) in both orders.
                Parallel.Invoke(
                    () => rxQueue.Subscribe(observerMock.Object),
                    () => rxQueue.Enqueue(10)
                );

                // Without this wait, Verify could run before the value is pushed.
                rxQueue.WaitWhileWorking();

                observerMock.Verify(observer => observer.OnNext(10));
            }
            finally
            {
                // Runs even when Verify throws.
                if (rxQueue != null) { ((IDisposable)rxQueue).Dispose(); }
            }
        }
    }
}
