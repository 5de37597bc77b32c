/*
 * Tests for the Profile operator and the marble types. One test hosts a recorder over
 * BasicHttpBinding and checks the marbles Profile sends for a failing stream and a completing
 * stream. A second runs Profile with no host listening. A third round-trips each marble kind
 * through DataContractSerializer.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reactive.Contrib.Profile.Contracts;
using System.Reactive.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Threading;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using RxVisual.Contrib;

namespace ReactiveQueue.UnitTests
{
    [TestClass]
    public class ProfilerTests
    {
        /// <summary>
        /// Single instance mode is needed because the host is built from the recorder object
        /// itself; Multiple concurrency lets sends arrive in parallel.
        /// </summary>
        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
        private class MarbleRecorder : IMarbleAdapter
        {
            /// <summary>
            /// A BlockingCollection lets the test wait with a timeout for each marble.
            /// </summary>
            public readonly BlockingCollection<MarbleBase> Marbles = new BlockingCollection<MarbleBase>();

            public void Send(MarbleBase item)
            {
                Marbles.Add(item);
            }
        }

        [TestMethod]
        public void Profile_SendsAMarbleForEachNotificationToTheViewer()
        {
            var recorder = new MarbleRecorder();
            var host = new ServiceHost(recorder);
            host.AddServiceEndpoint(typeof(IMarbleAdapter), new BasicHttpBinding(), "http://localhost:8734/RxVisual/ProfilerTests");
            host.Open();
            try
            {
                var failure = new InvalidOperationException("failed");
                // The failing stream gives two OnNext marbles and an OnError; the error handler
                // keeps Subscribe from throwing.
                Observable.Range(1, 2).Concat(Observable.Throw<int>(failure))
                    .Profile("Failing", i => "v" + i, "#FF0000", new[] { "Test" })
                    .Subscribe(_ => { }, _ => { });
                // Adds an OnNext and an OnCompleted marble, five marbles in all.
                Observable.Return(3).Profile("Completing", "Test").Subscribe();

                // Each take waits up to 10 seconds; sends may arrive out of order, so the marbles
                // are sorted by Sequesnce before checking.
                var marbles = Enumerable.Range(0, 5)
                    .Select(_ => { MarbleBase m; Assert.IsTrue(recorder.Marbles.TryTake(out m, 10000)); return m; })
                    .OrderBy(m => m.Sequesnce).ToList();

                CollectionAssert.AreEqual(new[] { "Failing", "Failing", "Failing", "Completing", "Completing" }, marbles.Select(m => m.Name).ToList());
                CollectionAssert.AreEqual(new[] { NotificationKind.OnNext, NotificationKind.OnNext, NotificationKind.OnError, NotificationKind.OnNext, NotificationKind.OnCompleted },
                    marbles.Select(m => m.Kind).ToList());
                // The error marble carries the exception's ToString() and the completion marble no
                // value; the value selector turns 1 into "v1".
                CollectionAssert.AreEqual(new[] { "v1", "v2", failure.ToString(), "3", null }, marbles.Select(m => m.Value).ToList());
                Assert.AreEqual("#FF0000", marbles[0].Color);
                Assert.IsTrue(marbles.All(m => m.Keywords.SequenceEqual(new[] { "Test" })));
                Assert.AreEqual(5, marbles.Select(m => m.Sequesnce).Distinct().Count());
                // Along sequence order, offsets must never decrease.
                Assert.IsTrue(marbles.Zip(marbles.Skip(1), (a, b) => a.Offset <= b.Offset).All(ordered => ordered));
            }
            finally
            {
                // Closed in finally so a failed assertion does not leave the endpoint open for
                // later tests.
                host.Close();
            }
        }

        [TestMethod]
        public void Profile_PassesTheValuesOnWhenNoViewerListens()
        {
            // Nothing listens for marbles here; Profile must still pass 1, 2 and 3 on unchanged.
            var values = Observable.Range(1, 3).Profile("Unheard").ToList().Wait();

            CollectionAssert.AreEqual(new[] { 1, 2, 3 }, values.ToArray());
        }

        [TestMethod]
        public void Marbles_SurviveADataContractRoundTrip()
        {
            // The shared counter gives the three marbles sequence numbers 1, 2 and 3.
            var sequence = 0;
            var marbles = new[]
            {
                MarbleNext.Create("Next", 42, (item, m) => item.ToString(), () => TimeSpan.FromSeconds(1), () => ++sequence),
                MarbleError.Create("Error", new Exception("boom"), () => TimeSpan.FromSeconds(2), () => ++sequence),
                MarbleComplete.Create("Complete", () => TimeSpan.FromSeconds(3), () => ++sequence)
            };
            marbles[0].Keywords = new[] { "a", "b" };
            marbles[0].Color = "#00FF00";
            // The serializer is typed to the base class, so each concrete marble type must come
            // back as itself, as checked below.
            var serializer = new DataContractSerializer(typeof(MarbleBase));

            foreach (var marble in marbles)
            {
                MarbleBase copy;
                using (var stream = new MemoryStream())
                {
                    // Written, then rewound; without Position = 0, ReadObject would start at the
                    // end of the stream.
                    serializer.WriteObject(stream, marble);
                    stream.Position = 0;
                    copy = (MarbleBase)serializer.ReadObject(stream);
                }

                Assert.AreEqual(marble.GetType(), copy.GetType());
                Assert.AreEqual(marble.Name, copy.Name);
                Assert.AreEqual(marble.Kind, copy.Kind);
                Assert.AreEqual(marble.Value, copy.Value);
                Assert.AreEqual(marble.Offset, copy.Offset);
                Assert.AreEqual(marble.Sequesnce, copy.Sequesnce);
                Assert.AreEqual(marble.Color, copy.Color);
                CollectionAssert.AreEqual(marble.Keywords, copy.Keywords);
            }
        }
    }
}
