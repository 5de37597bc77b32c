/*
 * Runs each task queued to it, one at a time, on a single dedicated background thread at the
 * lowest thread priority. QueueTask appends tasks to a blocking collection, and the thread started
 * in the constructor consumes that collection in order, running each task through the base
 * TryExecuteTask. Default returns one lazily created shared instance, but each constructor call
 * starts its own thread.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace System.Threading.Tasks.Contrib
{
    public class TaskLowestPriorityScheduler : TaskScheduler
    {
        /// <summary>
        /// The thread priority for all long-running threads
        /// </summary>
        private const ThreadPriority DEFAULT_PRIORITY = ThreadPriority.Lowest;
        private const string DEFAULT_THREAD_NAME = "Task Low Priority Scheduler";
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode is thread-safe, so concurrent first reads of Default
        /// create only one scheduler.
        /// </summary>
        private static Lazy<TaskLowestPriorityScheduler> _instance = new Lazy<TaskLowestPriorityScheduler>(() => new TaskLowestPriorityScheduler());

        /// <summary>
        /// The thread all tasks will run under
        /// </summary>
        private readonly Thread _thread;

        /// <summary>
        /// The set of tasks this scheduler has been assigned
        /// </summary>
        private readonly BlockingCollection<Task> _queue = new BlockingCollection<Task>();

        public static TaskScheduler Default { get { return _instance.Value; } }

        public TaskLowestPriorityScheduler()
        {
            _thread = new Thread(ScheduleTasks);
            _thread.Name = DEFAULT_THREAD_NAME;
            // A background thread does not keep the process alive, even while this one blocks
            // waiting for more tasks.
            _thread.IsBackground = true;
            _thread.Priority = DEFAULT_PRIORITY;
            _thread.Start();
            
        }

        void ScheduleTasks()
        {
            foreach (var t in _queue.GetConsumingEnumerable())
            {
                // When execution fails, the failure is traced and the task is appended to the end
                // of the queue to be tried again.
                if (!TryExecuteTask(t))
                {
                    Trace.TraceError("TaskLowestPriorityScheduler: Fail to execute task");
                    _queue.Add(t);
                }
            }
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            // Returns the live collection; enumerating a BlockingCollection this way lists queued
            // tasks without removing them.
            return _queue;
        }

        protected override void QueueTask(Task task)
        {
            _queue.Add(task);
        }

        /// <summary>
        /// Inline execution is never allowed
        /// </summary>
        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            return false;
        }
    }
}
