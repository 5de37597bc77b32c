/*
 * Checks that an observer attached with WeakSubscribe can be garbage-collected while the cold
 * source is still running, and that it receives nothing afterwards. Results are kept in a separate
 * State object because the observer itself is expected to disappear; its finalizer marks
 * IsCollected.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reactive;
using System.Reactive.Contrib;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using Microsoft.Reactive.Testing;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace ReactiveQueue.UnitTests
{
    [TestClass]
    public class WeakSubscribeTests
    {
        [TestMethod]
        public void Observer_ShouldCollect_Test()
        {
            var scheduler = new TestScheduler();
            // Cold observable times are relative to subscription: values 1, 2 and 3 at ticks 100,
            // 200 and 300, and completion at 400.
            var producer = scheduler.CreateColdObservable(
                 new Recorded<Notification<int>>(100, Notification.CreateOnNext(1)),
                 new Recorded<Notification<int>>(200, Notification.CreateOnNext(2)),
                 new Recorded<Notification<int>>(300, Notification.CreateOnNext(3)),
                 new Recorded<Notification<int>>(400, Notification.CreateOnCompleted<int>()));
            var state = new State();

            SubscribeScope(producer, state);
            // Advancing to tick 200 delivers values 1 and 2, so OnNextCount is 2 before
            // collection.
            scheduler.AdvanceBy(200);

            // WaitForPendingFinalizers lets the StateObserver finalizer set IsCollected before the
            // remaining events run.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // Start runs the remaining events at ticks 300 and 400; the asserts require that
            // neither value 3 nor completion reached the collected observer.
            scheduler.Start();

            Assert.AreEqual(true, state.IsCollected);
            Assert.AreEqual(false, state.IsComplete);
            Assert.AreEqual(2, state.OnNextCount);
        }

        /// <summary>
        /// NoInlining and NoOptimization keep stateObserver confined to this frame, so after it
        /// returns the test method holds no strong reference to the observer.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private void SubscribeScope(IObservable<int> producer, State state)
        {
            var stateObserver = new StateObserver(state);
            producer.WeakSubscribe(stateObserver);
        }

        private class State
        {
            public int OnNextCount { get; set; }
            public bool IsCollected { get; set; }
            public bool IsComplete { get; set; }
        }

        private class StateObserver : IObserver<int>
        {
            private readonly State _state;

            public StateObserver(State state)
            {
                _state = state;
            }

            public void OnCompleted()
            {
                _state.IsComplete = true;
            }

            public void OnError(Exception error)
            { }

            public void OnNext(int value)
            {
                _state.OnNextCount++;
            }

            ~StateObserver()
            {
                _state.IsCollected = true;
            }
        }
    }
}
