/*
 * Routes events by the compile-time type argument TEvent, so each event type gets one Subject,
 * created the first time that type is asked for. Publish pushes a value to that subject's
 * observers. EventPublisherHost shares one process-wide instance through static methods.
 */
using System.Collections.Concurrent;
using System.Reactive.Subjects;

namespace System.Reactive.Contrib
{
    public static class EventPublisherHost
    {
        private static readonly IEventPublisher s_eventPublisher = new EventPublisher();

        public static IObservable<TEvent> GetEvent<TEvent>()
        {
            return s_eventPublisher.GetEvent<TEvent>();
        }

        public static void Publish<TEvent>(TEvent sampleEvent)
        {
            s_eventPublisher.Publish(sampleEvent);
        }
    }

    public class EventPublisher : IEventPublisher
    {
        private readonly ConcurrentDictionary<Type, object> _subjects = new ConcurrentDictionary<Type, object>();

        public IObservable<TEvent> GetEvent<TEvent>()
        {
            var subject = (ISubject<TEvent>)_subjects.GetOrAdd(typeof (TEvent), t => new Subject<TEvent>());
            return subject;
        }

        public void Publish<TEvent>(TEvent sampleEvent)
        {
            object subject;
            // Publishing a type that no GetEvent call has requested finds no subject, so the event
            // is dropped rather than buffered.
            if (_subjects.TryGetValue(typeof(TEvent), out subject))
            {
                ((ISubject<TEvent>)subject).OnNext(sampleEvent);
            }
        }
    }
}
