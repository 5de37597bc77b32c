/*
 * Tests how BufferSafe groups values into lists, closed by elapsed time, by item count, or by
 * whichever comes first. Sources are a QueueSubject fed by Enqueue, or a timed
 * Observable.Interval. Each test feeds values at a known pace, collects the emitted lists, waits
 * on an event or timeout, and then checks list sizes or counts against that pace. Tests that
 * create a queue dispose it once the subscriptions are done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Contrib;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using Microsoft.VisualStudio.TestTools.UnitTesting;


namespace ReactiveQueue.UnitTests
{
    # pragma warning disable 168

    [TestClass]
    public class BufferWithTimeOrCountTests
    {
        #region Implementation

        [TestMethod]
        public void BufferWithTime_DoesProduceBuffer_UsingReactiveQueue()
        {
            var queue = QueueSubject<long>.Create(RxQueueBehaviors.Default);
            // Enqueuing every 200 ms into a 1000 ms window puts about five items in each list. The
            // assertion accepts four to six to allow for timer and sleep jitter.
            var buffer = queue.BufferSafe(() => TimeSpan.FromMilliseconds(1000));

            var results = new List<IList<long>>();

            using (buffer.Subscribe(value =>
            {
                results.Add(value);
            }))
            {
                for (int i = 0; i < 25; i++)
                {
                    queue.Enqueue(i);
                    Thread.Sleep(200);
                }
            }
            // Runs after the using block has disposed the buffer subscription, so the queue no
            // longer has this subscriber when it is disposed.
            queue.Dispose();

            foreach (var value in results)
                Assert.IsTrue((value.Count <= 6) && (!(value.Count < 4)));
        }

        [TestMethod]
        public void BufferWithTime_DoesProduceBuffer()
        {
            var evt = new ManualResetEvent(false);
            var results = new List<IList<long>>();
            // 25 ticks at 200 ms make the source complete after about five seconds, giving roughly
            // five lists of about five values each.
            var xs = Observable.Interval(TimeSpan.FromMilliseconds(200)).Take(25);            
            var buffer = xs.BufferSafe(() => TimeSpan.FromMilliseconds(1000));

            var disp = buffer.Subscribe(value =>
            {
                results.Add(value);
            }, () => evt.Set());

            // The completion callback sets the event, so this blocks until Take(25) ends the
            // source and the final partial list has been delivered.
            evt.WaitOne();
            disp.Dispose();

            // the last buffer holds what remained when the source completed
            foreach (var value in results.Take(results.Count - 1))
                Assert.IsTrue((value.Count <= 6) && (!(value.Count < 4)));
        }

        [TestMethod]
        public void BufferWithTimeOrCount_DoesProduceBufferAndStopByCount()
        {
            var evt = new ManualResetEvent(false);            
            var results = new List<IList<long>>();
            var ticker = Observable.Interval(TimeSpan.FromMilliseconds(100)).Take(30);
            // With ticks every 100 ms, a count of 3 fills after about 300 ms, before the 500 ms
            // window ends, so lists close by count. Two to four items are accepted for jitter.
            var buffer = ticker.BufferSafe(() => TimeSpan.FromMilliseconds(500), 3);

            // Execute
            var disp = buffer.Subscribe(value =>
            {
                results.Add(value);
            }, () => evt.Set());
            evt.WaitOne();
            disp.Dispose();

            // Test (the last buffer holds what remained when the source completed)
            foreach (var value in results.Take(results.Count - 1))
                Assert.IsTrue((value.Count <= 4) && (!(value.Count < 2)));
        }

        [TestMethod]
        public void BufferWithTimeAndCount_CountWin()
        {
            var queue = QueueSubject<int>.Create(RxQueueBehaviors.Default);
            try
            {
                // Expects 1000 signals from the direct subscriber, one per item, plus 100 from the
                // buffered one, one per list of 10, before Wait can return true.
                var sync = new CountdownEvent(1000 + 100);
                // A one-minute window cannot close within the five-second wait, so only the count
                // of 10 can produce lists here.
                var win1 = queue.BufferSafe(() => TimeSpan.FromMinutes(1), 10);
                // Subscribes straight to the queue, so each enqueued item reaches this handler
                // unbuffered and gives a reference count.
                var win2 = queue;

                long count1 = 0;
                long count2 = 0;

                win1.Subscribe(_ =>
                {
                    Interlocked.Increment(ref count1);
                    sync.Signal();
                });

                win2.Subscribe(_ =>
                {
                    Interlocked.Increment(ref count2);
                    sync.Signal();
                });

                for (int i = 0; i < 1000; i++)
                    queue.Enqueue(i);

                var res = sync.Wait(5000);
                Assert.IsTrue(res);

                // Both counters are read with Interlocked.Read because the handlers increment them
                // on other threads.
                count1 = Interlocked.Read(ref count1);
                count2 = Interlocked.Read(ref count2);

                Assert.AreEqual(100, count1);
                Assert.AreEqual(1000, count2);
            }
            finally
            {
                if (queue != null)
                    queue.Dispose();
            }
        }

        [TestMethod]
        public void BufferWithTimeAndCount_TimeWin()
        {
            var queue = QueueSubject<int>.Create(RxQueueBehaviors.Default);
            var sync = new ManualResetEventSlim(false);
            try
            {
                var results = new List<IList<int>>();
                // Each round enqueues 25 items, which is under the count of 50. The 130 ms sleep
                // lets the 100 ms timer close that list. The next 50 items reach the count and
                // close a list at once.
                var win1 = queue.BufferSafe(() => TimeSpan.FromMilliseconds(100), 50);

                win1.Subscribe(x =>
                {
                    results.Add(x);
                    // Ten rounds of two lists each give 20 lists, so reaching 20 signals that all
                    // rounds were delivered.
                    if (results.Count >= 20)
                        sync.Set();
                });

                for (int i = 0; i < 10; i++)
                {
                    for (int j = 0; j < 25; j++)
                        queue.Enqueue(j);
                    Thread.Sleep(130);
                    for (int j = 0; j < 50; j++)
                        queue.Enqueue(j);
                }

                var res = sync.Wait(10000);
                Assert.IsTrue(res);

                for (int i = 0; i < results.Count; i++)
                {
                    var current = results[i];
                    // Even positions are expected to hold the 25-item lists closed by time, and
                    // odd positions the 50-item lists closed by count.
                    if (i % 2 == 0)
                        Assert.AreEqual(25, current.Count);
                    else
                        Assert.AreEqual(50, current.Count);
                }
            }
            finally
            {
                if (queue != null)
                    queue.Dispose();
            }
        }

        [TestMethod]
        public void BufferWithTimeAndCount_CountWin_FixTime()
        {
            var queue = QueueSubject<int>.Create(RxQueueBehaviors.Default);
            try
            {
                var sync = new CountdownEvent(1000 + 100);
                // Same scenario as the count-wins test, but passes a fixed TimeSpan instead of a
                // factory delegate.
                var win1 = queue.BufferSafe(TimeSpan.FromMinutes(1), 10);
                var win2 = queue;

                long count1 = 0;
                long count2 = 0;

                win1.Subscribe(_ =>
                {
                    Interlocked.Increment(ref count1);
                    sync.Signal();
                });

                win2.Subscribe(_ =>
                {
                    Interlocked.Increment(ref count2);
                    sync.Signal();
                });

                for (int i = 0; i < 1000; i++)
                    queue.Enqueue(i);

                var res = sync.Wait(5000);
                Assert.IsTrue(res);

                count1 = Interlocked.Read(ref count1);
                count2 = Interlocked.Read(ref count2);

                Assert.AreEqual(100, count1);
                Assert.AreEqual(1000, count2);
            }
            finally
            {
                if (queue != null)
                    queue.Dispose();
            }
        }

        [TestMethod]
        public void BufferWithCount()
        {
            var queue = QueueSubject<int>.Create(RxQueueBehaviors.Default);
            try
            {
                var sync = new ManualResetEventSlim(false);
                var hasError = false;
                var hasCompleted = false;
                var count = 0;

                // Count-only buffering, so 1000 items must yield exactly 10 lists of 100. Any
                // other list size sets hasError.
                var win = queue.BufferSafe(100);
                win.Subscribe(
                    x =>
                    {
                        if (x.Count != 100)
                            hasError = true;
                        Interlocked.Increment(ref count);
                    },
                    () =>
                    {
                        hasCompleted = true;
                        sync.Set();
                    });

                for (int i = 0; i < 1000; i++)
                    queue.Enqueue(i);

                // Gives the queue time to deliver all items before adding is completed.
                Thread.Sleep(1000);

                // Ending the queue makes the buffer complete, which runs the completion handler
                // and releases sync below.
                queue.CompleteAdding();

                sync.Wait();
                queue.WaitWhileWorking();

                Assert.AreEqual(false, hasError);
                Assert.AreEqual(10, count);
                Assert.AreEqual(true, hasCompleted);
            }
            finally
            {
                if (queue != null)
                    queue.Dispose();
            }
        }

        #endregion
        #region Plumbing

        public BufferWithTimeOrCountTests()
        {
        }

        #endregion
    }
}
