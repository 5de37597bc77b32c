/*
 * Pairs an item with the ThreadPriority level it is to be queued at;
 * PriorityConccurentQueue.TryAdd unpacks it into the queue for that level.
 */
namespace System.Threading.Tasks.Contrib
{
    public struct PriorityWrapper<T>
    {
        public PriorityWrapper(T item, ThreadPriority priority)
            : this()
        {
            Priority = priority;
            Item = item;
        }

        public T Item
        {
            get;
            private set;
        }

        public ThreadPriority Priority
        {
            get;
            private set;
        }
    }
}
