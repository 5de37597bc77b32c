/*
 * Flags that combine queue behaviors by bitwise OR; each option owns one bit from 1 to 1 << 12,
 * while None and Default are 0.
 */
namespace System.Reactive.Contrib
{
    [Flags]
    public enum RxQueueBehaviors
    {
        None = 0,
        Default = None,
        FlowEnqueueContext = 1,
        ExposePerformanceCounter = 1 << 1,
        ExposeEtw = 1 << 2,
        Synchronously = 1 << 3,
        PublishAsync = 1 << 4,
        DequeueOnLowPriority = 1 << 5,
        /// <summary>
        /// These aliases share bit 1 &lt;&lt; 5, so setting or testing any one matches
        /// DequeueOnLowPriority.
        /// </summary>
        LowInitialPriority = DequeueOnLowPriority,
        LowPriorityObservables = DequeueOnLowPriority,
        EnforceWeakSubscription=1<<6,
        SwallowOnComplete = 1 << 7,
        SwallowOnError = 1 << 8,
        ConcurrentWorkers = 1 << 9,
        ThrowIfAddedAfterCompleteAdding = 1 << 10,
        UseDequeuePool = 1 << 11,
        /// <summary>
        /// Alias of UseDequeuePool; both name bit 1 &lt;&lt; 11.
        /// </summary>
        UseItemsPool = UseDequeuePool,
        RaceConditionDetector = 1 << 12
    }
}
