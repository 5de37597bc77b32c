/*
 * Contract for getting an observable per event type and for publishing an event.
 */
namespace System.Reactive.Contrib
{
    public interface IEventPublisher
    {
        IObservable<TEvent> GetEvent<TEvent>();

        void Publish<TEvent>(TEvent sampleEvent);
    }
}
