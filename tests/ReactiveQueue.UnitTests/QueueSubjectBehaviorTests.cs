/*
 * Each test builds a QueueSubject through Create with one or more RxQueueBehaviors flags,
 * subscribes, feeds it values, and asserts on what the observers received. Delivery can run on
 * other threads, as the pool test shows through thread names, so every test first blocks on
 * WaitWhileWorking or on an event with a timeout before it asserts. Values are gathered into
 * lists, bags or Interlocked counters for the same reason.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Contrib;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace ReactiveQueue.UnitTests
{
    [TestClass]
    public class QueueSubjectBehaviorTests
    {
        /// <summary>
        /// Static so that both the test body and the observer lambda read the same AsyncLocal. Its
        /// value flows with the execution context, so the observer sees the enqueuer's value only
        /// if that context is carried from Enqueue to the publishing thread.
        /// </summary>
        private static readonly AsyncLocal<string> s_enqueueContext = new AsyncLocal<string>();

        [TestMethod]
        public void BoundedCapacity_KeepsTheMostRecentValues()
        {
            var received = new List<int>();
            using (var sut = QueueSubject<int>.Create(RxQueueBehaviors.None, 1, "", 10))
            {
                // All twenty values go in before anyone subscribes, so the last Create argument of
                // 10 decides how many wait in the queue: the older values 0 to 9 are dropped.
                for (var i = 0; i < 20; i++)
                    sut.Enqueue(i);
                sut.Subscribe(received.Add);
                sut.WaitWhileWorking();
            }
            // Range(10, 10) is 10 through 19, the ten most recent values, still in enqueue order.
            CollectionAssert.AreEqual(Enumerable.Range(10, 10).ToList(), received);
        }

        [TestMethod]
        public void UseDequeuePool_PoolThreadsServeEveryQueue()
        {
            var threadNames = new ConcurrentBag<string>();
            var subjects = Enumerable.Range(0, 3)
                .Select(i => QueueSubject<int>.Create(RxQueueBehaviors.UseDequeuePool, 1, "Queue " + i)).ToList();
            foreach (var subject in subjects)
            {
                // The name is read inside the observer, so it records the thread that published
                // the value. The bag is concurrent because pool threads may add to it at the same
                // time.
                subject.Subscribe(_ => threadNames.Add(Thread.CurrentThread.Name));
                subject.Enqueue(1);
                subject.Enqueue(2);
            }
            foreach (var subject in subjects)
            {
                subject.WaitWhileWorking();
                subject.Dispose();
            }
            // Three queues times two values each gives six deliveries, and each one must have come
            // from a pool thread.
            Assert.AreEqual(6, threadNames.Count);
            Assert.IsTrue(threadNames.All(name => name == "Rx Contrib queue pool"));
        }

        [TestMethod]
        public void FlowEnqueueContext_PublishesInTheEnqueuersContext()
        {
            string seen = null;
            using (var sut = QueueSubject<int>.Create(RxQueueBehaviors.FlowEnqueueContext))
            {
                sut.Subscribe(_ => seen = s_enqueueContext.Value);
                // Set just before Enqueue so the value belongs to the enqueuing context. The
                // observer runs later, possibly on another thread.
                s_enqueueContext.Value = "enqueuer";
                sut.Enqueue(1);
                sut.WaitWhileWorking();
                // Cleared so that later work on this thread does not inherit the value.
                s_enqueueContext.Value = null;
            }
            Assert.AreEqual("enqueuer", seen);
        }

        [TestMethod]
        public void WeakSubscribe_CollectedObserverIsUnsubscribed()
        {
            var received = new List<int>();
            using (var sut = QueueSubject<int>.Create(RxQueueBehaviors.None))
            {
                sut.Subscribe(received.Add);
                // The weak subscription is made in a separate method that is neither inlined nor
                // optimized, so no local in this frame keeps the observer alive and GC.Collect can
                // reclaim it.
                WeakSubscribeScope(sut);
                GC.Collect();
                GC.WaitForPendingFinalizers();

                sut.Enqueue(1);
                sut.WaitWhileWorking();

                // Checked after a publish: only the strongly held subscriber is left, and it still
                // got the value.
                Assert.AreEqual(1, sut.ObserverCount);
                CollectionAssert.AreEqual(new[] { 1 }, received);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static void WeakSubscribeScope(QueueSubject<int> sut)
        {
            sut.WeakSubscribe(Observer.Create<int>(_ => { }));
        }

        [TestMethod]
        public void Dispose_LeavesNoObservers()
        {
            var sut = QueueSubject<int>.Create(RxQueueBehaviors.None);
            sut.Subscribe(_ => { });
            Assert.AreEqual(1, sut.ObserverCount);

            sut.Dispose();
            // Dispose alone empties the observer list; no Unsubscribe call is needed.
            Assert.AreEqual(0, sut.ObserverCount);
        }

        [TestMethod]
        public void CompleteAdding_CompletesAfterTheQueuedValuesAndDropsOrRefusesLaterOnes()
        {
            var received = new List<int>();
            var completed = new ManualResetEventSlim();
            var sut = QueueSubject<int>.Create(RxQueueBehaviors.None);
            sut.Enqueue(1);
            sut.CompleteAdding();
            // With RxQueueBehaviors.None, this Enqueue after CompleteAdding is dropped without an
            // error.
            sut.Enqueue(2);
            // The subscriber joins after completion was requested, yet it still gets the queued 1
            // and then OnCompleted.
            sut.Subscribe(received.Add, completed.Set);

            // The timeout makes a missing completion fail the test instead of hanging it.
            Assert.IsTrue(completed.Wait(5000));
            CollectionAssert.AreEqual(new[] { 1 }, received);

            using (var refusing = QueueSubject<int>.Create(RxQueueBehaviors.ThrowIfAddedAfterCompleteAdding))
            {
                refusing.CompleteAdding();
                // The ThrowIfAddedAfterCompleteAdding flag turns the silent drop into an
                // InvalidOperationException.
                Assert.ThrowsException<InvalidOperationException>(() => refusing.Enqueue(1));
            }
        }

        [TestMethod]
        public void SwallowFlags_IgnoreIncomingOnErrorAndOnCompleted()
        {
            var received = new List<int>();
            Exception error = null;
            using (var sut = QueueSubject<int>.Create(RxQueueBehaviors.SwallowOnError | RxQueueBehaviors.SwallowOnComplete))
            {
                sut.Subscribe(received.Add, ex => error = ex);
                ((IObserver<int>)sut).OnError(new Exception("swallowed"));
                ((IObserver<int>)sut).OnCompleted();
                // This value still arrives, which proves the earlier OnCompleted did not end the
                // subject.
                sut.Enqueue(1);
                sut.WaitWhileWorking();
            }
            CollectionAssert.AreEqual(new[] { 1 }, received);
            Assert.IsNull(error);
        }

        [TestMethod]
        public void Workers_CallObserversConcurrentlyOnlyWithConcurrentWorkers()
        {
            // Without ConcurrentWorkers, the 200 calls never overlap even when Create is given 4.
            // With the flag, at least one overlap must appear.
            Assert.AreEqual(0, CountOverlappingCalls(RxQueueBehaviors.None));
            Assert.AreNotEqual(0, CountOverlappingCalls(RxQueueBehaviors.ConcurrentWorkers));
        }

        private static int CountOverlappingCalls(RxQueueBehaviors behaviors)
        {
            var inside = 0;
            var overlaps = 0;
            using (var sut = QueueSubject<int>.Create(behaviors, 4, "", 0))
            {
                sut.Subscribe(_ =>
                {
                    // Increment returns the new count, so a result above 1 means another call was
                    // already inside the observer.
                    if (Interlocked.Increment(ref inside) > 1)
                        Interlocked.Increment(ref overlaps);
                    // The sleep widens each call's window, so that concurrent workers overlap
                    // often enough to be counted.
                    Thread.Sleep(1);
                    Interlocked.Decrement(ref inside);
                });
                for (var i = 0; i < 200; i++)
                    sut.Enqueue(i);
                sut.WaitWhileWorking();
            }
            return overlaps;
        }

        [TestMethod]
        public void FailingObserver_OtherObserversGetItsError()
        {
            var failure = new InvalidOperationException("observer failed");
            Exception received = null;
            var sync = new ManualResetEventSlim();
            var sut = QueueSubject<int>.Create(RxQueueBehaviors.None);
            // The first observer throws from OnNext. Its own error handler is empty and only keeps
            // the test quiet.
            sut.Subscribe(_ => { throw failure; }, ex => { });
            sut.Subscribe(_ => { }, ex => { received = ex; sync.Set(); });

            sut.Enqueue(1);

            Assert.IsTrue(sync.Wait(5000));
            // AreSame checks that the second observer got the exact thrown instance, not a
            // wrapper.
            Assert.AreSame(failure, received);
        }

        [TestMethod]
        public void OnError_ReachesObserversAfterTheQueuedValues()
        {
            var failure = new Exception("source failed");
            var received = new List<int>();
            Exception error = null;
            var sync = new ManualResetEventSlim();
            var sut = QueueSubject<int>.Create(RxQueueBehaviors.None);
            sut.Subscribe(received.Add, ex => { error = ex; sync.Set(); });

            sut.Enqueue(1);
            sut.Enqueue(2);
            ((IObserver<int>)sut).OnError(failure);

            Assert.IsTrue(sync.Wait(5000));
            // Both values arrive, in order, before the error that was sent after them.
            CollectionAssert.AreEqual(new[] { 1, 2 }, received);
            Assert.AreSame(failure, error);
        }
    }
}
