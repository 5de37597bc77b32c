/*
 * Tests Track with hand-driven subjects and Scheduler.Immediate, so each OnNext is fully processed
 * before the next line runs and the published list can be checked exactly. An item counts toward
 * every producer whose target it exceeds.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Concurrency;
using System.Reactive.Subjects;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using TailingPOC;

namespace ReactiveQueue.UnitTests
{
    [TestClass]
    public class TrackTests
    {
        [TestMethod]
        public void Track_PublishesEachTargetsProducerPastTheThresholdUntilComplete()
        {
            var targets = new Subject<int>();
            var items = new Subject<int>();
            var published = new List<int>();

            // The arguments are: an item belongs to a producer when it is above the producer's
            // target; a producer is complete once its count reaches 3; and it is published each
            // time its count is 2 or more.
            targets.Track((producer, item) => item > producer.Target,
                          producer => producer.Count >= 3,
                          Scheduler.Immediate,
                          (producer, item, count) => count >= 2,
                          items)
                .Subscribe(producer => published.Add(producer.Target));

            targets.OnNext(0);
            items.OnNext(1);   // target 0: 1st
            items.OnNext(2);   // target 0: 2nd, published
            targets.OnNext(5);
            items.OnNext(6);   // target 0: 3rd, published; target 5: 1st
            items.OnNext(3);   // target 0 is complete; not for target 5
            items.OnNext(7);   // target 5: 2nd, published

            // Target 0 is published at counts 2 and 3, and target 5 only at count 2.
            CollectionAssert.AreEqual(new[] { 0, 0, 5 }, published);
        }
    }
}
