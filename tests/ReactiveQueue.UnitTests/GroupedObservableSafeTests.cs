/*
 * Compares GroupByUntilConcurrent with the standard Rx GroupByUntil. Both are fed the same
 * virtual-time interval, and the tests assert that they produce the same number of groups and the
 * same item count per group at each step. A HistoricalScheduler drives time, so each AdvanceBy
 * releases one interval value per simulated minute synchronously. Each group's items go into a
 * list stored at the index of its key, so a reopened group replaces the earlier list for that key.
 * ForeverGrouping covers groups that never expire. GroupUntil3 covers groups that close after
 * their third item and then reopen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Contrib;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace ReactiveQueue.UnitTests
{
    [TestClass]
    public class GroupedObservableSafeTests
    {
        [TestMethod]
        public void ForeverGrouping()
        {
            var safeGroups = new List<IGroupedObservable<long, long>>();
            var groups = new List<IGroupedObservable<long, long>>();
            var safeSubGroups = new List<long>[5];
            var subGroups = new List<long>[5];

            var scheduler = new HistoricalScheduler();

            // Publish().RefCount() shares one interval subscription between both groupings, so
            // both see values 0, 1, 2, … at minutes 1, 2, 3, …; Take(50) stops after value 49 at
            // minute 50.
            var source =
                Observable.Interval(TimeSpan.FromMinutes(1.0), scheduler).Take(50).Publish().RefCount();

            // A duration of Observable.Never means no group ever closes, so exactly five groups,
            // keyed 0 to 4, exist for the whole run.
            var safeActual = source.GroupByUntilConcurrent(l => l % 5, g => Observable.Never<Unit>());

            var actual = source.GroupByUntil(l => l%5, g => Observable.Never<Unit>());

            safeActual.Subscribe(g=>
                                     {
                                         safeGroups.Add(g);
                                         var lst = new List<long>();
                                         // Keys are l % 5 of non-negative interval values, so they
                                         // range from 0 to 4 and fit the five-slot arrays.
                                         safeSubGroups[(int)g.Key] = lst;
                                         g.Subscribe(item => lst.Add(item));
                                     });
            actual.Subscribe(g =>
                                 {
                                     groups.Add(g);
                                     var lst = new List<long>();
                                     subGroups[(int)g.Key] = lst;
                                     g.Subscribe(item => lst.Add(item));
                                 });

            // After five minutes values 0 to 4 have arrived, one per key, which opens all five
            // groups.
            scheduler.AdvanceBy(TimeSpan.FromMinutes(5.0));

            Assert.AreEqual(5, safeGroups.Count);
            Assert.AreEqual(5, groups.Count);

            // At minute 25 values 0 to 24 have arrived, five per key; for example, key 3 holds 3,
            // 8, 13, 18 and 23.
            scheduler.AdvanceBy(TimeSpan.FromMinutes(20.0));

            Assert.AreEqual(5, safeGroups.Count);
            Assert.AreEqual(5, groups.Count);
            for (var i = 0; i < 5; i++)
            {
                var srcLst = subGroups[i];
                var testLst = safeSubGroups[i];
                Assert.AreEqual(5, srcLst.Count);
                Assert.AreEqual(5, testLst.Count);
            }

            // At minute 50 all 50 values have arrived, ten per key, and no new groups appeared
            // because none had closed.
            scheduler.AdvanceBy(TimeSpan.FromMinutes(25.0));

            Assert.AreEqual(5, safeGroups.Count);
            Assert.AreEqual(5, groups.Count);
            for (var i = 0; i < 5; i++)
            {
                var srcLst = subGroups[i];
                var testLst = safeSubGroups[i];
                Assert.AreEqual(10, srcLst.Count);
                Assert.AreEqual(10, testLst.Count);
            }
        }

        [TestMethod]
        public void GroupUntil3()
        {
            var safeGroups = new List<IGroupedObservable<long, long>>();
            var groups = new List<IGroupedObservable<long, long>>();
            var safeSubGroups = new List<long>[5];
            var subGroups = new List<long>[5];
            var disposeCountSafe = 0;
            var disposeCount = 0;

            var scheduler = new HistoricalScheduler();

            // Take(25) completes the source right after value 24 at minute 25, and that also
            // completes any group still open.
            var source =
                Observable.Interval(TimeSpan.FromMinutes(1.0), scheduler).Take(25).Publish().RefCount();

            // The duration g.Skip(2) fires on a group's third item, so each group closes once it
            // has received three values.
            var safeActual = source.GroupByUntilConcurrent(l => l%5,
                                                           g =>
                                                               g.Skip(2));

            var actual = source.GroupByUntil(l => l%5, g => g.Skip(2));

            safeActual.Subscribe(g =>
                                     {
                                         safeGroups.Add(g);
                                         var lst = new List<long>();
                                         safeSubGroups[(int) g.Key] = lst;
                                         // disposeCountSafe is raised by the group's completion
                                         // handler, so it counts groups that have closed.
                                         g.Subscribe(item => lst.Add(item), () => disposeCountSafe++);
                                     });
            actual.Subscribe(g =>
                                 {
                                     groups.Add(g);
                                     var lst = new List<long>();
                                     subGroups[(int) g.Key] = lst;
                                     g.Subscribe(item => lst.Add(item), () => disposeCount++);
                                 });

            scheduler.AdvanceBy(TimeSpan.FromMinutes(5.0));

            Assert.AreEqual(5, safeGroups.Count);
            Assert.AreEqual(5, groups.Count);

            // By minute 15 values 0 to 14 have arrived, and each key has received its third value
            // (10 to 14), so the first five groups each hold three items and have just closed.
            scheduler.AdvanceBy(TimeSpan.FromMinutes(10.0));

            Assert.AreEqual(5, safeGroups.Count);
            Assert.AreEqual(5, groups.Count);
            for (var i = 0; i < 5; i++)
            {
                var srcLst = subGroups[i];
                var testLst = safeSubGroups[i];
                Assert.AreEqual(3, srcLst.Count);
                Assert.AreEqual(3, testLst.Count);
            }

            // Values 15 to 19 reopen every key as a new group, so the group count doubles to ten
            // and each replaced list holds one item. The five closed groups have completed by now.
            scheduler.AdvanceBy(TimeSpan.FromMinutes(5.0));

            Assert.AreEqual(10, safeGroups.Count);
            Assert.AreEqual(10, groups.Count);
            for (var i = 0; i < 5; i++)
            {
                var srcLst = subGroups[i];
                var testLst = safeSubGroups[i];
                Assert.AreEqual(1, srcLst.Count);
                Assert.AreEqual(1, testLst.Count);
            }
            Assert.AreEqual(5, disposeCount);
            Assert.AreEqual(5, disposeCountSafe);

            // Values 20 to 24 give each second-generation group its second item, which is not
            // enough for Skip(2) to fire. Those five groups therefore complete only because
            // Take(25) ends the source, which brings the completions to ten.
            scheduler.AdvanceBy(TimeSpan.FromMinutes(5.0));

            Assert.AreEqual(10, safeGroups.Count);
            Assert.AreEqual(10, groups.Count);
            for (var i = 0; i < 5; i++)
            {
                var srcLst = subGroups[i];
                var testLst = safeSubGroups[i];
                Assert.AreEqual(2, srcLst.Count);
                Assert.AreEqual(2, testLst.Count);
            }
            Assert.AreEqual(10, disposeCount);
            Assert.AreEqual(10, disposeCountSafe);
        }
    }
}
