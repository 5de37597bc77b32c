/*
 * Times QueueSubject delivery under RxQueueBehaviors.None and under RxQueueBehaviors.UseItemsPool,
 * warming each up first, then prints ten rounds of paired results.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Reactive.Subjects;
using System.Reactive;
using System.Reactive.Contrib;
using System.Diagnostics;

namespace Privero.Samples
{
    class Program
    {
        private const int ITERATIONS = 10000;
        static void Main(string[] args)
        {
            Console.WriteLine("Started");
            // Short runs first so JIT compilation and first-use setup fall outside the timed
            // rounds.
            Exec(RxQueueBehaviors.None, 100); // warminng
            Exec(RxQueueBehaviors.UseItemsPool, 100); // warminng

            int rounds = 10;
            for (int i = 0; i < rounds; i++)
            {
                var normal = Exec(RxQueueBehaviors.None, ITERATIONS);
                var pooled = Exec(RxQueueBehaviors.UseItemsPool, ITERATIONS);
                // Ratio is normal over pooled, so 120 ms against 100 ms prints 120.00 %.
                Console.WriteLine("Normal = {0}, Pooled = {1}, Gap={2} ({3:P})", normal, pooled, normal - pooled, (double)normal / pooled);
            }
            System.Console.ReadKey();
        }

        private static long Exec(RxQueueBehaviors behaviors, int iterations)
        {

            // Collecting twice around finalizers clears garbage left by earlier runs before timing
            // starts.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            Thread.Sleep(1);
            var observables = System.Environment.ProcessorCount * 6;
            // One signal per delivered item: with 8 processors, 48 subjects times 10000 iterations
            // gives 480000 signals.
            var sync = new CountdownEvent(iterations * observables);
            var subjects = new ISubject<int>[observables];
            for (int z = 0; z < observables; z++)
            {
                subjects[z] = QueueSubject<int>.Create(behaviors);
                subjects[z].Subscribe(item => { sync.Signal(); });
            }

            var timer = Stopwatch.StartNew();
            Parallel.For(0, iterations, (i) =>
            {
                foreach (var subject in subjects)
                {
                    subject.OnNext(i);
                }
            });

            // Timing stops only after every subscriber callback has run, not when the OnNext calls
            // return.
            sync.Wait();
            timer.Stop();
            return timer.ElapsedMilliseconds;
        }
    }
}
