/*
 * Tests a weak subscription by feeding a cold test sequence to an observer reachable only through
 * that subscription. Values arrive partway, then a forced garbage collection runs, then the rest
 * of the sequence plays out. A shared State object outlives the observer and records what it
 * received and whether its finalizer ran. Green output means the observer was collected, never saw
 * completion and counted exactly two values.
 */
using System;
using System.Reactive.Linq;
using Microsoft.Reactive.Testing;
using System.Reactive;
using System.Runtime.CompilerServices;

namespace System.Reactive.Contrib
{
    class Program
    {
        static void Main(string[] args)
        {
            var scheduler = new TestScheduler();

            // Relative to subscription, values come at ticks 100, 200 and 300, and completion
            // comes at 400.
            var observable = scheduler.CreateColdObservable(
                new Recorded<Notification<int>>(100, Notification.CreateOnNext(1)),
                new Recorded<Notification<int>>(200, Notification.CreateOnNext(2)),
                new Recorded<Notification<int>>(300, Notification.CreateOnNext(3)),
                new Recorded<Notification<int>>(400, Notification.CreateOnCompleted<int>()));

            var state = new State();

            SubscribeScope(observable, state);

			// From clock 0, advancing by 200 fires the ticks 100 and 200, so OnNextCount should be
			// 2 here.
			scheduler.AdvanceBy(200);
			GC.Collect();
			// Waiting lets the StateObserver finalizer set IsCollected before the checks below
			// read it.
			GC.WaitForPendingFinalizers();

            // The run plays ticks 300 and 400; for a pass, neither should reach the collected
            // observer.
            scheduler.Start();
            
            if (state.IsCollected)
            {
                Console.ForegroundColor = ConsoleColor.Green;
            }
            else
            {
                Console.ForegroundColor = ConsoleColor.Red;
            }
            Console.WriteLine("IsCollected = {0}", state.IsCollected);
            
            if (state.IsComplete)
            {
                Console.ForegroundColor = ConsoleColor.Red;
            }
            else
            {
                Console.ForegroundColor = ConsoleColor.Green;
            }
            Console.WriteLine("IsComplete = {0}", state.IsComplete);

            if (state.OnNextCount != 2)
            {
                Console.ForegroundColor = ConsoleColor.Red;
            }
            else
            {
                Console.ForegroundColor = ConsoleColor.Green;
            }
            Console.WriteLine("OnNextCount = {0}", state.OnNextCount);
        }

        /// <summary>
        /// Without inlining or optimization, the observer local stays in this frame, so nothing in
        /// Main keeps it alive.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static void SubscribeScope(IObservable<int> producer, State state)
        {
            // create reference to state observer
            var observer = new StateObserver(state);

            producer.WeakSubscribe(observer);
        }

        /// <summary>
        /// Held apart from the observer so the results outlive its collection.
        /// </summary>
        class State
        {
            public int OnNextCount { get; set; }

            public bool IsCollected { get; set; }

            public bool IsComplete { get; set; }
        }

        class StateObserver : IObserver<int>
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
            {
            }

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
