/*
 * Declares a three-value enum naming publication modes; no behavior is defined here.
 */
namespace System.Reactive.Contrib
{
    public enum ConcurrentPublicationBehavior
    {
        Sync,
        Async,
        ASyncPerSubscriber
    }
}
