/*
 * Unit tests for the contrib operators, queues and scheduler, each driving one with a few values
 * and checking order, priority or thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Contrib;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Contrib;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace ReactiveQueue.UnitTests
{
    [TestClass]
    public class ContribOperatorsTests
    {
        [TestMethod]
        public void ObserveOnLowest_DeliversOnALowestPriorityThread()
        {
            var priorities = new List<ThreadPriority>();
            var sync = new ManualResetEventSlim();

            // Completion sets the event, and the 5 second wait bounds the test if nothing arrives.
            Observable.Range(1, 3).ObserveOnLowest()
                .Subscribe(_ => priorities.Add(Thread.CurrentThread.Priority), sync.Set);

            Assert.IsTrue(sync.Wait(5000));
            CollectionAssert.AreEqual(Enumerable.Repeat(ThreadPriority.Lowest, 3).ToList(), priorities);
        }

        [TestMethod]
        public void Unwrap_PublishesTheTaskResults()
        {
            // Task.Run finishes on another thread, so the order of results is not fixed, and
            // AreEquivalent ignores order.
            var results = new[] { Task.FromResult(1), Task.Run(() => 2) }
                .ToObservable().Unwrap().ToList().Wait();

            CollectionAssert.AreEquivalent(new[] { 1, 2 }, results.ToArray());
        }

        [TestMethod]
        public void PriorityConccurentQueue_TakesTheHighestPriorityFirst()
        {
            var queue = new PriorityConccurentQueue<string>();
            // Both TryAdd forms are used: the plain item with a priority, and a PriorityWrapper.
            queue.TryAdd("low", ThreadPriority.Lowest);
            queue.TryAdd(new PriorityWrapper<string>("high", ThreadPriority.Highest));
            queue.TryAdd("normal", ThreadPriority.Normal);

            var taken = new List<string>();
            string item;
            while (queue.TryTake(out item))
                taken.Add(item);

            CollectionAssert.AreEqual(new[] { "high", "normal", "low" }, taken);
        }

        [TestMethod]
        public void RecentConccurentQueue_KeepsTheLastItemsAcrossTakes()
        {
            // Capacity 3 with 0 to 4 enqueued keeps 2, 3 and 4, so the first take gives 2; adding
            // 5 and 6 to 3 and 4 pushes out 3, leaving 4, 5 and 6.
            var queue = new RecentConccurentQueue<int>(3);
            for (var i = 0; i < 5; i++)
                queue.Enqueue(i);
            int taken;
            Assert.IsTrue(queue.TryDequeue(out taken));
            Assert.AreEqual(2, taken);
            for (var i = 5; i < 7; i++)
                queue.Enqueue(i);

            CollectionAssert.AreEqual(new[] { 4, 5, 6 }, queue.ToArray());
            Assert.AreEqual(3, queue.Count);
        }

        [TestMethod]
        public void TaskLowestPriorityScheduler_RunsTasksOnItsLowestPriorityThread()
        {
            var scheduler = new TaskLowestPriorityScheduler();
            Func<Tuple<int, ThreadPriority>> probe = () => Tuple.Create(Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.Priority);

            // Two tasks run one after the other: both must report Lowest priority and the same
            // thread, which is not the test's own thread.
            var first = Task.Factory.StartNew(probe, CancellationToken.None, TaskCreationOptions.None, scheduler).Result;
            var second = Task.Factory.StartNew(probe, CancellationToken.None, TaskCreationOptions.None, scheduler).Result;

            Assert.AreEqual(ThreadPriority.Lowest, first.Item2);
            Assert.AreEqual(first, second);
            Assert.AreNotEqual(Thread.CurrentThread.ManagedThreadId, first.Item1);
        }
    }
}
