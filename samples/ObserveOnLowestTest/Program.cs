/*
 * Pushes integers into a subject from parallel threads and records the thread id and priority that
 * each of two subscribers sees; only the main thread prints these records.
 */
using System;
using System.Collections.Concurrent;
using System.Reactive.Concurrency;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace System.Reactive.Contrib.ObserveOnLowestTest
{
    class Program
    {
        static void Main( string[] args )
        {
            // Subscribers can run on worker threads, so they queue their lines here for the main
            // thread to print.
            var consoleQueue = new BlockingCollection<string>();
            Console.WriteLine( "Main thread = {0}", Thread.CurrentThread.ManagedThreadId );

            var subject = new Subject<int>();

            subject.ObserveOnLowest( ThreadPriority.BelowNormal ).Subscribe( e => consoleQueue.Add(
                                                                                                    string.Format( "Rx thread = {0}, priority = {1}",
                                                                                                                   Thread.CurrentThread.    ManagedThreadId,
                                                                                                                   Thread.CurrentThread.Priority ) ) );

            // This baseline subscriber runs on whichever thread called OnNext.
            subject.Subscribe( e => consoleQueue.Add(
                                 string.Format( "Rx thread = {0}, priority = {1}",
                                                Thread.CurrentThread.ManagedThreadId,
                                                Thread.CurrentThread.Priority ) ) );
            
            // Pushes five values per processor, e.g. 40 on 8 cores, and each value yields two
            // lines.
            Parallel.For( 0, Environment.ProcessorCount*5, i => subject.OnNext( i ) );

            // Nothing calls CompleteAdding, so this loop keeps waiting after the last line.
            foreach( var str in consoleQueue.GetConsumingEnumerable() )
            {
                Console.WriteLine( str );
            }
        }
    }
}
