/*
 * Pairs a queued value with the ExecutionContext captured at enqueue time. EnqueueContext stays
 * null when context flowing is off.
 */
using System.Threading;

namespace System.Reactive.Contrib
{
    public class RxQueueItem<T>
    {
        public T Data { get; private set; }

        public ExecutionContext EnqueueContext { get; private set; }

        public RxQueueItem(T data, bool flowEnqueueContext)
        {
            Data = data;

            if (flowEnqueueContext)
            {
                EnqueueContext = ExecutionContext.Capture();
            }
        }     
    }
}
