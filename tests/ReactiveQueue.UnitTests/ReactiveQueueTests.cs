/*
 * Exercises QueueSubject<int>: values passed to Enqueue must reach every subscriber. The queue is
 * created in three ways: with RxQueueBehaviors.None and a count of 1, with ConcurrentWorkers and
 * Environment.ProcessorCount, or with LowInitialPriority. Each test either calls WaitWhileWorking
 * or waits on a synchronization primitive with a timeout before asserting. Each queue is disposed
 * through using.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Contrib;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Moq;

namespace ReactiveQueue.UnitTests
{
    /// <summary>
    /// Парамерты очереди. Для регрссии будет один скедулер.
    /// </summary>
    [TestClass]
    public class ReactiveQueueTests
    {
        /// <summary>
        /// Проели енжки, дожидаемся. Выдернули. останавливаемся.
        /// </summary>
        [TestMethod]
        public void Enqueue_WithSubscribers_PushesValues()
        {
            var subscriber = new Mock<IObserver<int>>();

            using (var sut = QueueSubject<int>.Create(RxQueueBehaviors.None, 1, "", 0))
            {
                sut.Subscribe(subscriber.Object);

                sut.Enqueue(10);
                // The verification is placed after WaitWhileWorking returns; the next test repeats
                // this pattern with 20000 values.
                sut.WaitWhileWorking();

                subscriber.Verify(observer => observer.OnNext(10));
            }
        }

        [TestMethod]
        public void Enqueue_WithMultipleSubscribers_PushesValues_Immediate1()
        {
            long count1 = 0;
            long count2 = 0;
            using (var sut = QueueSubject<int>.Create(RxQueueBehaviors.None, 1, "", 0))
            {
                // The counters are long, are updated with Interlocked.Increment and are read back
                // with Interlocked.Read, which gives an atomic 64-bit read even in a 32-bit
                // process.
                sut.Subscribe(value => Interlocked.Increment(ref count1));
                sut.Subscribe(value => Interlocked.Increment(ref count2));

                for (var i = 0; i < 20000; i++)
                    sut.Enqueue(i);
                sut.WaitWhileWorking();
                Assert.AreEqual(20000, Interlocked.Read(ref count1));
                Assert.AreEqual(20000, Interlocked.Read(ref count2));
            }
        }

        [TestMethod]
        public void Enqueue_WithMultipleSubscribers_PushesValues_TaskPool()
        {
            // The countdown starts at 2000 because each of the 1000 values is signalled once by
            // each of the two subscribers; an extra signal would make Signal throw.
            var sync = new CountdownEvent(2000);
            using (var sut = QueueSubject<int>.Create(RxQueueBehaviors.ConcurrentWorkers, Environment.ProcessorCount, "Test", 0))
            {
                sut.Subscribe(value => sync.Signal());
                sut.Subscribe(value => sync.Signal());

                for (var i = 0; i < 1000; i++)
                    sut.Enqueue(i);
                // Wait returns false if the count has not reached zero within 1500 milliseconds,
                // and that fails the test.
                var result = sync.Wait(1500);
                Assert.IsTrue(result);
            }
        }

        [TestMethod]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        public void DequeueOnLowPriority_Test()
        {
            var sync = new ManualResetEvent(false);
            var queue = new ConcurrentQueue<Tuple<ThreadPriority, int, NotificationKind>>();
            using var xs = QueueSubject<int>.Create(RxQueueBehaviors.LowInitialPriority, 1, "", 0);

            xs.Subscribe(_ =>
            {
                var thread = Thread.CurrentThread;
                queue.Enqueue(Tuple.Create(thread.Priority, thread.ManagedThreadId, NotificationKind.OnNext));
            }, () =>
            {
                var thread = Thread.CurrentThread;
                queue.Enqueue(Tuple.Create(thread.Priority, thread.ManagedThreadId, NotificationKind.OnCompleted));
                sync.Set();
            });
            // Five values per processor, for example 40 on an eight-core machine, enqueued
            // concurrently by Parallel.For.
            var count = Environment.ProcessorCount*5;

            Parallel.For(0, count, i => xs.Enqueue(i));
            xs.CompleteAdding();

            Assert.IsTrue(sync.WaitOne(1000));

            // строго 1 в сайленте.
            var silent = queue.Count(item => item.Item1 == ThreadPriority.Lowest);
            // Every recorded notification must have run at Lowest priority: all OnNext entries
            // plus the single OnCompleted, for example 41 for 40 values.
            Assert.AreEqual(count + 1, silent);

            // All entries must share one managed thread id, so a single thread delivered every
            // notification even though Enqueue was called from parallel threads.
            var singleWorker = queue.Select(item => item.Item2).Distinct().Count();
            Assert.AreEqual(1, singleWorker);
            // The completion entry has to come last, after every OnNext.
            Assert.AreEqual(NotificationKind.OnCompleted, queue.Last().Item3);
        }
    }
}
