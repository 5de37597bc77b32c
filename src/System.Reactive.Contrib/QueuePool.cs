using System.Collections.Concurrent;
using System.Threading;

namespace System.Reactive.Contrib
{
    /// <summary>
    /// One shared pool of dequeue threads that serves every queue created with UseDequeuePool:
    /// a thread per processor for the members, and one thread of the lowest priority for the
    /// members that dequeue on low priority.
    /// </summary>
    internal static class QueuePool
    {
        private const int BATCH_SIZE = 100;
        private const string THREAD_NAME = "Rx Contrib queue pool";
        private static readonly ConcurrentDictionary<Guid, IQueuePoolMember> s_members = new ConcurrentDictionary<Guid, IQueuePoolMember>();
        private static readonly ManualResetEventSlim s_syncWhenWorkAdded = new ManualResetEventSlim(false);
        private static readonly ManualResetEventSlim s_syncWhenLowPriorityWorkAdded = new ManualResetEventSlim(false);

        static QueuePool()
        {
            // One thread per processor for normal members plus one lowest-priority thread, so 4
            // processors give 5 threads. They start on the first use of QueuePool and, being
            // background threads, never keep the process alive.
            for (var i = 0; i < Environment.ProcessorCount; i++)
            {
                StartThread(false);
            }
            StartThread(true);
        }

        public static void Register(IQueuePoolMember member)
        {
            // A duplicate Id is ignored; the signal makes a thread scan the new member at once.
            s_members.TryAdd(member.Id, member);
            Signal(member);
        }

        /// <summary>
        /// Tells the pool that the member has work (values, a first observer or completion).
        /// </summary>
        public static void Signal(IQueuePoolMember member)
        {
            var sync = SyncOf(member.DequeueOnLowPriority);
            if (!sync.IsSet)
            {
                sync.Set();
            }
        }

        private static ManualResetEventSlim SyncOf(bool lowPriority)
        {
            return lowPriority ? s_syncWhenLowPriorityWorkAdded : s_syncWhenWorkAdded;
        }

        private static void StartThread(bool lowPriority)
        {
            var thread = new Thread(() => Serve(lowPriority)) { IsBackground = true, Name = THREAD_NAME };
            if (lowPriority)
            {
                thread.Priority = ThreadPriority.Lowest;
            }
            thread.Start();
        }

        private static void Serve(bool lowPriority)
        {
            var sync = SyncOf(lowPriority);
            while (true)
            {
                // reset before the scan: a signal that comes later wakes the wait below
                sync.Reset();
                var dequeued = false;
                // Every thread walks all members but serves only those of its own priority; a
                // disposed member is removed by whichever thread meets it first.
                foreach (var pair in s_members)
                {
                    var member = pair.Value;
                    if (member.Disposed)
                    {
                        IQueuePoolMember removed;
                        s_members.TryRemove(pair.Key, out removed);
                        continue;
                    }

                    int count;
                    if (member.DequeueOnLowPriority == lowPriority && member.TryDequeueBatch(BATCH_SIZE, out count))
                    {
                        dequeued = true;
                    }
                }

                // Waits with no timeout, and only after a full pass took nothing; a later Register
                // or Signal wakes it.
                if (!dequeued)
                {
                    sync.Wait();
                }
            }
        }
    }
}
