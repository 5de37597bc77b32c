/*
 * Times how long the CCR message-passing library takes to handle a fixed batch of messages posted
 * to a port. Main first runs plain timed batches, then batches whose handler also samples
 * per-processor CPU counters. RunCCR resets the shared counter and event before each batch. The
 * handler that brings the counter to the target sets the event, which releases the posting thread.
 * Each sampled batch gets a fresh queue of CPU samples, whose average is printed.
 */
using Microsoft.Ccr.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace CCR
{
    internal class Program
    {

        private const int BUFFER_SIZE = 500;
        private const int MESSAGES_PER_ITERATION = 1000000;
        private const int ITERATION = 20;
        private const int ITERATION_WITH_CPU_SAMPLING = 5;

        /// <summary>
        /// Every handler increments this through Interlocked, and CalcCpu reads it without a lock.
        /// </summary>
        private static volatile int _processed;
        private static ManualResetEvent _syncEvent;

        private static readonly List<PerformanceCounter> _perfs;
        private static ConcurrentQueue<int> _cpuUsages;

        static Program()
        {
            _processed = 0;
            _syncEvent = new ManualResetEvent(false);

            _cpuUsages = new ConcurrentQueue<int>();

            _perfs = new List<PerformanceCounter>();

            // Creates one read-only counter per logical processor, with instance names "0", "1"
            // and so on.
            for (int i = 0; i < Environment.ProcessorCount; i++)
            {
                var perf = new PerformanceCounter("Processor", "% Processor Time", i.ToString(), true);
                _perfs.Add(perf);
            }
        }

        private static void Main(string[] args)
        {

            Console.WriteLine("Iteration = {0:N0}, Message size = {1}", MESSAGES_PER_ITERATION, BUFFER_SIZE);

            Console.WriteLine("Press any key to start");
            Console.ReadKey();

            for (int i = 0; i < ITERATION; i++)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("Start CCR ({0})", i + 1);
                Console.ResetColor();
                MeasureCCR();
            }

            Console.WriteLine(string.Empty);

            for (int i = 0; i < ITERATION_WITH_CPU_SAMPLING; i++)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("Start CCR + CPU sampling ({0})", i + 1);
                Console.ResetColor();
                MeasureCCR_Cpu();
            }

            GC.Collect();
            Console.WriteLine("Complete");
            Console.ReadLine();
        }

        static void MeasureCCR()
        {
            GC.Collect();
            var s = new Stopwatch();
            s.Start();
            RunCCR(() =>
            {
            });
            s.Stop();
            Console.WriteLine("CCR time = {0:N3}", s.Elapsed.TotalSeconds);

        }

        static void MeasureCCR_Cpu()
        {
            GC.Collect();
            // The queue is replaced so that the printed average covers only this batch's samples.
            _cpuUsages = new ConcurrentQueue<int>();
            var s = new Stopwatch();
            s.Start();
            RunCCR(() => CalcCpu());
            s.Stop();

            Console.WriteLine("CCR time = {0:N3}, max CPU = {1:N1}", s.Elapsed.TotalSeconds, _cpuUsages.Average());
        }

        static void RunCCR(Action action)
        {
            // Both values must be reset before posting, or an event left set by the previous batch
            // would let WaitOne return at once.
            _processed = 0;
            _syncEvent.Reset();

            using (var dp = new Dispatcher())
            using (var dq = new DispatcherQueue("MyQueue", dp))
            {
                var p = new Port<Message>();
                // Passing true makes the receiver persistent, so it handles every posted message
                // instead of only the first one.
                Arbiter.Activate(dq,
                    Arbiter.Receive(true, p, m =>
                    {
                        action();
                        // Only the increment that lands exactly on MESSAGES_PER_ITERATION sets the
                        // event, so it fires once per batch.
                        if (Interlocked.Increment(ref _processed) == MESSAGES_PER_ITERATION)
                            _syncEvent.Set();
                    }));

                for (int i = 0; i < MESSAGES_PER_ITERATION; i++)
                {
                    p.Post(new Message());
                }

                // Blocks until all messages are handled, before the using blocks dispose the queue
                // and the dispatcher.
                _syncEvent.WaitOne();
            }
        }

        static void CalcCpu()
        {
            // Samples only when the count read is a multiple of 10000, which is about 100 times
            // per million messages; the read races with other handlers, so the exact number
            // varies.
            if (_processed % 10000 != 0)
                return;

            // Mono's PerformanceCounter gives NaN when it is sampled from several threads at once
            lock (_perfs)
            {
                foreach (var perf in _perfs)
                {
                    // Convert.ToInt32 rounds the float percentage to the nearest integer.
                    var c = Convert.ToInt32(perf.NextValue());
                    _cpuUsages.Enqueue(c);
                }
            }
        }

        class Message
        {
            private static Random _rnd;
            private static readonly byte[] _buffer;

            static Message()
            {
                // The random bytes are generated once and seeded with the current millisecond, 0
                // to 999, so all messages in a run carry the same content.
                _rnd = new Random(DateTime.Now.Millisecond);

                _buffer = new byte[BUFFER_SIZE];
                _rnd.NextBytes(_buffer);
            }

            public Message()
            {
                // Each message gets its own 500-byte copy, so every post allocates a full payload.
                var d = new byte[BUFFER_SIZE];
                _buffer.CopyTo(d, 0);
                Buffer = d;
            }

            public byte[] Buffer { get; private set; }
        }
    }
}
