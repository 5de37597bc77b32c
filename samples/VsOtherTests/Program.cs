/*
 * Runs an interactive console benchmark that pushes integers through an Rx subject picked from a
 * menu and reports how many values arrived, the change in managed memory and the elapsed time.
 * Main reads single keys until 'q' and hands the chosen SubjectKind to MemoryCompare or
 * MemoryLeak. MemoryCompare pushes a fixed number of values in parallel and blocks until every one
 * has reached the subscriber. MemoryLeak pushes values from the calling thread until a key is
 * pressed, printing memory and collection counts as it goes. Both methods share the static counter
 * and stopwatch, and Main runs them one at a time.
 */
using System;
using System.Diagnostics;
using System.Reactive;
using System.Reactive.Contrib;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace Privero.Samples
{
    internal class Program
    {
        /// <summary>
        /// Incremented with Interlocked because the parallel producer in MemoryCompare can reach
        /// the subscriber from several threads at once.
        /// </summary>
        private static long _counter = 0;
        private static Stopwatch _sw = new Stopwatch();
        /// <summary>
        /// Sets both how many values MemoryCompare pushes and the starting count of its countdown.
        /// </summary>
        private const int ITERATIONS = 1000000;

        private static Action<int> _onValue;

        static void Main(string[] args)
        {
            try
            {
                Console.WindowWidth = 50;
                Console.BufferWidth = 50;
            }
            catch (NotSupportedException)
            {
                // the console (Mono on a terminal) cannot be resized
            }
            char c = 'q';

            do
            {
                Console.WriteLine("1) Memory Compare using Subject");
                Console.WriteLine("2) Memory Compare using ReplaySubject");
                Console.WriteLine("3) Memory Compare using QueueSubject");
                Console.WriteLine("4) Memory Leak Compare using ReplaySubject");
                Console.WriteLine("5) Memory Leak Compare using QueueSubject");
                // ReadKey(true) does not echo the key; any key other than 1 to 5 just prints the
                // menu again.
                c = Console.ReadKey(true).KeyChar;
                switch (c)
                {
                    case '1':
                        MemoryCompare(SubjectKind.Subject);
                        break;
                    case '2':
                        MemoryCompare(SubjectKind.Replay);
                        break;
                    case '3':
                        MemoryCompare(SubjectKind.Queue);
                        break;
                    case '4':
                        MemoryLeak(SubjectKind.Replay);
                        break;
                    case '5':
                        MemoryLeak(SubjectKind.Queue);
                        break;
                }
            }
            while (c != 'q');
        }

        public static void MemoryCompare(SubjectKind kind)
        {
            ISubject<int> subject = null;
            // GetTotalMemory(false) does not collect, so collecting first gives a settled baseline
            // that excludes garbage from earlier runs.
            GCCollect();
            _counter = 0;
            var startMemory = GC.GetTotalMemory(false);
            long endMemory = 0L;
            switch (kind)
            {
                case SubjectKind.Queue:
                    subject = QueueSubject<int>.Create(default(RxQueueBehaviors), Environment.ProcessorCount / 2, "", 0);
                    break;
                case SubjectKind.Replay:
                    subject = new ReplaySubject<int>(10);
                    break;
                case SubjectKind.Subject:
                    subject = new Subject<int>();
                    break;
                default:
                    throw new NotImplementedException();
            }
            // Each delivered value signals once, so Wait returns only after ITERATIONS values have
            // reached the subscriber.
            var sync = new CountdownEvent(ITERATIONS);
            _sw.Restart();
            var sub = subject
                .Subscribe((str) =>
                {
                    Interlocked.Increment(ref _counter);
                    sync.Signal();

                });

            // Parallel.For runs inside a LongRunning task, so OnNext is called from several pool
            // threads while this thread blocks on the countdown.
            Task.Factory.StartNew(() =>
            {
                Parallel.For(0, ITERATIONS, (i) =>
                {
                    subject.OnNext(i);
                });
            }, TaskCreationOptions.LongRunning);

            sync.Wait();

            _sw.Stop();
            sub.Dispose();

            // Read without collecting, so the difference counts live garbage as well as what the
            // subject still holds; 2,097,152 bytes prints as 2.000MB.
            endMemory = GC.GetTotalMemory(false);

            // Integer division by 1000 truncates, so 1,000,000 values print as 1,000 K.
            Console.WriteLine("\r\nCount = {0:N0} K, Memory = {1:N3}MB, Time = {2}",
                 _counter / 1000,
                 (endMemory - startMemory) / 1024 / 1024D,
                 _sw.ElapsedMilliseconds);

            // Only disposes when the created subject implements IDisposable.
            if (subject is IDisposable)
            {
                (subject as IDisposable).Dispose();
            }

            GCCollect();
        }

        public static void MemoryLeak(SubjectKind kind)
        {
            _counter = 0;
            ISubject<int> subject = null;

            switch (kind)
            {
                case SubjectKind.Queue:
                    // Passed as the last argument, where MemoryCompare passes 0.
                    var cap = 10;
                    subject = QueueSubject<int>.Create(default(RxQueueBehaviors), Environment.ProcessorCount / 2, "", cap);
                    break;
                case SubjectKind.Replay:
                    subject = new ReplaySubject<int>(10);
                    break;
                case SubjectKind.Subject:
                    subject = new Subject<int>();
                    break;
                default:
                    throw new NotImplementedException();
            }

            _sw.Restart();
            var sub = subject
                .Subscribe((str) =>
                {
                    var value = Interlocked.Increment(ref _counter);
                    // Prints only on every 100,000th value, so 300,000 values give three reports.
                    if (value % 100000 == 0)
                    {
                        var memoryInMB = GC.GetTotalMemory(false) / 1024 / 1024D;
                        Console.WriteLine("\r\nCount = {0:N0} K, MB, Time = {1}:{2}:{3}",
                            _counter / 1000, _sw.Elapsed.Hours, _sw.Elapsed.Minutes
                            , _sw.Elapsed.Seconds);
                        Console.WriteLine("Memory = {0:N3} MB, Gen2 = {1}, Gen1={2}, Gen0 = {3}", memoryInMB,
                            GC.CollectionCount(2), GC.CollectionCount(1), GC.CollectionCount(0));
                    }

                });

            // KeyAvailable does not consume the key, so Main's next ReadKey reads it, and pressing
            // a menu digit here starts that test straight away.
            while (!Console.KeyAvailable)
            {
                subject.OnNext(1);
            }

            _sw.Stop();
            sub.Dispose();

            if (subject is IDisposable)
            {
                (subject as IDisposable).Dispose();
            }

            GCCollect();
        }

        /// <summary>
        /// The second collection reclaims objects whose finalizers ran during the wait.
        /// </summary>
        private static void GCCollect()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }
    }
}
