/*
 * Builds several timer-driven Rx sequences, wraps each in Profile calls with a label and tag
 * strings, and prints their values. It then pushes hand-timed values through two subjects into
 * Track, with a mocked observer as the sink. Interval sequences tick on timer threads, so Main
 * waits on a key press to keep the process alive.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Linq;
using System.Threading;
using Moq;
using RxVisual.Contrib;
using TailingPOC;
using TrackingExtensions = TailingPOC.TrackingExtensions;

namespace ProduceStream
{
    class Program
    {
        static void Main(string[] args)
        {
            // Interval emits 0, 1, 2 and so on, one per second, and Take(15) completes the
            // sequence after 0 through 14.
            var source = Observable.Interval(TimeSpan.FromSeconds(1)).Take(15);
            var o = source.Profile("Sec 1",
              "Interval", "Merge");
            o.Subscribe(Console.WriteLine);

            var producer2 = Observable.Interval(TimeSpan.FromSeconds(3)).Take(14);
            var p = producer2.Profile("Sec 3",
                  "Interval", "Merge");
            p.Subscribe(Console.WriteLine);

            var producer3 = Observable.Interval(TimeSpan.FromSeconds(0.5)).Take(19);
            // Of the 19 values 0 through 18, the filter passes 0, 3, 6, 9, 12, 15 and 18, seven in
            // all.
            var q = producer3.Profile("Sec 0.5 Before Where",
                "Interval", "Merge", "Where")
                .Where(v => v % 3 == 0)
                .Profile("After Where",
                "Where");
            q.Subscribe(Console.WriteLine);


            // Each subscription to an Interval starts its own timer, so merging o, p and q
            // subscribes them again instead of sharing the sequences printed above.
            var merged = Observable.Merge(o, p, q);
            merged.Profile("After Merge",
               "Merge")
                .Subscribe(Console.WriteLine);

            // Throw signals OnError at once with no values, so only the error handler runs and
            // prints the message.
            var obs = Observable.Throw<NullReferenceException>(new NullReferenceException())
                .Profile("Error").Subscribe(Console.WriteLine, ex => Console.WriteLine(ex.Message));

            //the point of this is to see how the profiler holds up when lots of items exist
            for (var i = 0; i < 2; i++)
            {
                // At 5000 values 300 ms apart, each loop sequence runs for about 25 minutes.
                var p3 = Observable.Interval(TimeSpan.FromMilliseconds(300)).Take(5000)
                .Profile("Stress " + i,
                "Stress")
                .Subscribe(Console.WriteLine);
            }


            var observer = new Mock<IObserver<TailingProducer<Tuple<int, string>, int>>>();
            // Subjects are hot, so the pipeline is subscribed before the first OnNext below;
            // values pushed earlier would reach no one.
            var targets = new Subject<Tuple<int, string>>();
            var items = new Subject<int>();
            var result = targets.Profile("Tailing Input Target", null, "#FFFF0000", new[] { "Tailing" }).Track((tailing, item) => true, tailing => false, Scheduler.Immediate, PublishThresholdStrategyTuple, items.Profile("Tailing Input Items", null, "#FFFF0000", new[] { "Tailing" }));
            result.Profile("Tailing Result", null, "#FFFF0000", new[] { "Tailing" })
                .Subscribe(observer.Object);
            targets.OnNext(new Tuple<int, string>(1, "A"));
            Thread.Sleep(1000);
            targets.OnNext(new Tuple<int, string>(2, "B"));
            Thread.Sleep(1000);
            targets.OnNext(new Tuple<int, string>(1, "A1"));
            items.OnNext(10);
            Thread.Sleep(1000);
            targets.OnNext(new Tuple<int, string>(3, "C"));
            Thread.Sleep(1000);
            items.OnNext(10);
            Thread.Sleep(1000);
            items.OnNext(11);
            Thread.Sleep(1000);
            items.OnNext(10);


            Console.ReadKey();

        }

        /// <summary>
        /// The result is true once count reaches 3: counts 1 and 2 give false, and 3 or more give
        /// true.
        /// </summary>
        private static Func<TailingProducer<Tuple<int, string>, int>, int, int, bool>
            PublishThresholdStrategyTuple = (tailing, item, count) => count >= 3;

        private static Func<TailingProducer<Target, int>, int, int, bool> PublishThresholdStrategy =
            (tailing, item, count) => count >= 3;

        class Target
        {
            public Target(int id, string value)
            {
                Id = id;
                Value = value;
            }

            public int Id { get; private set; }
            public string Value { get; private set; }

            /// <summary>
            /// Equality looks only at Id, so Target(1, "A") equals Target(1, "A1"); GetHashCode
            /// uses Id alone to match.
            /// </summary>
            public override bool Equals(object obj)
            {
                var other = obj as Target;
                return other != null && this.Id.Equals(other.Id);
            }
            public override int GetHashCode()
            {
                return Id.GetHashCode();
            }
        }
    }
}
