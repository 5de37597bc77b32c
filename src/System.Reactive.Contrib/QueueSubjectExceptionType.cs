/*
 * Serializable categories naming where a queue subject exception arose.
 */
using System;

namespace System.Reactive.Contrib
{
    [Serializable]
    public enum QueueSubjectExceptionType
    {
        InternalEngine,
        DuringUnsubscribe,
        QueueAdapter,
        QueueOverflow
    }
}
