// Stand-in for Microsoft.Ccr.Core (the Concurrency and Coordination Runtime), which no registry serves:
// only the members that the CCR sample calls, doing the real work.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Microsoft.Ccr.Core
{
    /// <summary>
    /// A thread per processor, running the tasks that its dispatcher queues hand it.
    /// </summary>
    public class Dispatcher : IDisposable
    {
        private readonly BlockingCollection<Action> _tasks = new BlockingCollection<Action>();

        public Dispatcher()
        {
            for (var i = 0; i < Environment.ProcessorCount; i++)
            {
                new Thread(Run) { IsBackground = true, Name = "Dispatcher " + i }.Start();
            }
        }

        internal void Schedule(Action task)
        {
            _tasks.Add(task);
        }

        private void Run()
        {
            foreach (var task in _tasks.GetConsumingEnumerable())
            {
                task();
            }
        }

        public void Dispose()
        {
            _tasks.CompleteAdding();
        }
    }

    /// <summary>
    /// A named queue of tasks, run by its dispatcher's threads.
    /// </summary>
    public class DispatcherQueue : IDisposable
    {
        private readonly Dispatcher _dispatcher;
        private volatile bool _isDisposed;

        public DispatcherQueue(string name, Dispatcher dispatcher)
        {
            Name = name;
            _dispatcher = dispatcher;
        }

        public string Name { get; private set; }

        internal void Enqueue(Action task)
        {
            if (!_isDisposed)
            {
                _dispatcher.Schedule(task);
            }
        }

        public void Dispose()
        {
            _isDisposed = true;
        }
    }
}
