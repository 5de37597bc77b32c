/*
 * Pushes integers into a QueueSubject from parallel worker threads and reports the thread id and
 * priority seen on both the sending and the handling side. Both sides add lines to a shared
 * BlockingCollection, and only the main thread drains and prints it, so console writes come from a
 * single thread.
 */
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Contrib;
using System.Threading;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace System.Reactive.Contrib.QueueSubjectDequeueTest
{
    class Program
    {
        static void Main(string[] args)
        {
            var consoleQueue = new BlockingCollection<string>();
            Console.WriteLine("Main thread = {0}", Thread.CurrentThread.ManagedThreadId);
            var subject = QueueSubject<int>
                .Create(RxQueueBehaviors.LowPriorityObservables, 1, "Low priority observable");
            // Captures the id and priority of whichever thread runs the handler for each value.
            subject.Subscribe(d =>  consoleQueue.Add(String.Format("Rx thread = {0}, priority = {1}", Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.Priority)));
            
            // The item count scales with cores: on 8 cores, values 0 through 39 are pushed.
            Parallel.For(0, Environment.ProcessorCount * 5, i => { subject.OnNext(i); consoleQueue.Add(String.Format("Add Item thread = {0}, priority = {1}", Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.Priority));});
            
            // Blocks while the collection is empty and yields each line as it is added.
            foreach (var line in consoleQueue.GetConsumingEnumerable())
            {
                Console.WriteLine(line);
            }
        }
    }
}
