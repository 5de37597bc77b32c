/*
 * Reasons a message is omitted: bounded capacity reached or adding completed.
 */
namespace System.Reactive.Contrib
{
    public enum OmittedMessageReason
    {
        BoundedCapacity,
        CompleteAdding
    }
}
