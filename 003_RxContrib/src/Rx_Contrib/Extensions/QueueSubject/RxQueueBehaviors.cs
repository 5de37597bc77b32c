namespace System.Reactive.Contrib
{
    [Flags]
    public enum RxQueueBehaviors
    {
        None = 0,
        FlowEnqueueContext = 1,
        ExposePerformanceCounter = 1 << 1,
        ExposeEtw = 1 << 2,
        Synchronously = 1 << 3,
        PublishAsync = 1 << 4,
        DequeueOnLowPriority = 1 << 5,
        EnforceWeakSubscription=1<<6,
        SwallowOnComplete = 1 << 7,
        SwallowOnError = 1 << 8,
        ThrowIfAddedAfterCompleteAdding = 1 << 10,
        UseDequeuePool = 1 << 11
    }
}
