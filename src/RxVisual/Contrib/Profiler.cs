/*
 * Profiles an observable by turning each OnNext, OnError and OnCompleted into a marble and handing
 * it to every marble adapter, with no change to the sequence itself. The Profile extension methods
 * build one ProfileOperator per call, and AttachTo hooks its three Publish methods into the
 * stream. Each marble is stamped with the operator's name, color and keywords, plus an elapsed
 * time and a sequence number from the shared static ProfileClock. A failure in an adapter goes to
 * the loggers, which write to debug output, so it never reaches the observed sequence.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Diagnostics;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition;
using System.Reactive.Contrib.Profile.Contracts;
using System.Threading;

namespace RxVisual.Contrib
{
    internal class ProfileOperator<T>
    {
        private readonly string _name;
        private readonly string _color;
        private readonly string[] _keywords;
        private readonly Func<T, string> _convertToValue;
        [ImportMany]
        private IEnumerable<IMarbleAdapter> Adapters { get; set; }
        [ImportMany]
        private IEnumerable<ILogAdapter> Loggers { get; set; }

        public ProfileOperator(string name, Func<T, string> convertToValue, string color, string[] keywords)
        {
            if (keywords == null) keywords = new string[] { };
            // Null inputs become defaults here, so every later step can use the keywords and
            // converter without null checks.
            if (convertToValue == null) convertToValue = item => item.ToString();
            _name = name;
            _convertToValue = convertToValue;
            _color = color;
            _keywords = keywords;

            // the exported loggers (DefaultLogger); the adapter is set below
            new CompositionContainer(new TypeCatalog(typeof(DefaultLogger))).SatisfyImportsOnce(this);
            // This replaces any imported adapters, so every marble goes to one queue adapter owned
            // by this operator.
            Adapters = new[] { new MarbleQueueServiceAdapter() };
        }

        public IObservable<T> AttachTo(IObservable<T> instance)
        {
            // Do passes every notification on unchanged and publishes it as a side effect. Every
            // subscription to the result shares this operator and its adapter.
            return instance.Do
            (
                PublishOnNext,
                PublishError,
                PublishComplete
            );
        }


        public void PublishOnNext(T value)
        {
            // The clock's methods are passed here, not their current values.
            var marble = MarbleNext.Create(_name, value, (item, m) => _convertToValue(item), ProfileClock.Elapsed, ProfileClock.NextSequence);
            Publish(marble);
        }
        public void PublishComplete()
        {
            var marble = MarbleComplete.Create(_name, ProfileClock.Elapsed, ProfileClock.NextSequence);
            Publish(marble);
        }
        public void PublishError(Exception ex)
        {
            var marble = MarbleError.Create(_name, ex, ProfileClock.Elapsed, ProfileClock.NextSequence);
            Publish(marble);
        }

        /// <summary>
        /// One failing adapter is logged and skipped, so the rest still receive the marble and the
        /// observed sequence never sees the exception.
        /// </summary>
        public void Publish(MarbleBase item)
        {
            item.Color = _color;
            item.Keywords = _keywords;
            foreach (var adapter in Adapters)
            {

                try
                {
                    adapter.Send(item);
                }
                catch (Exception ex)
                {
                    WriteLog(ex.ToString());
                }

            }
        }

        public void WriteLog(string text)
        {
            // With no loggers set, the text is dropped.
            if (Loggers == null) return;
            foreach (var logger in Loggers)
            {
                // Logger exceptions are swallowed so that WriteLog can never throw back into
                // Publish.
                try
                {
                    logger.Write(text);
                }
                catch { }
            }
        }

        [Export(typeof(ILogAdapter))]
        private class DefaultLogger : ILogAdapter
        {
            public void Write(string text)
            {
                Debug.WriteLine(text);
            }
        }
    }

    /// <summary>
    /// What every marble carries: its offset (time since the profiler started) and a growing sequence number.
    /// </summary>
    internal static class ProfileClock
    {
        /// <summary>
        /// Timing starts when ProfileClock is first used, so all offsets share that one origin.
        /// </summary>
        private static readonly Stopwatch s_elapsed = Stopwatch.StartNew();
        private static int s_sequence;

        public static TimeSpan Elapsed()
        {
            return s_elapsed.Elapsed;
        }

        public static int NextSequence()
        {
            // The increment is atomic, so concurrent streams never get the same number; the first
            // call returns 1.
            return Interlocked.Increment(ref s_sequence);
        }
    }

    public static class ExtensionMethods
    {
        /// <summary>
        /// Profile("x", "a", "b") resolves to this overload with keywords ["a", "b"].
        /// </summary>
        public static IObservable<T> Profile<T>(this IObservable<T> instance,
                              string name,
                              params string[] keywords)
        {
            return Profile(instance, name, null, null, keywords);
        }

        public static IObservable<T> Profile<T>(this IObservable<T> instance,
                              string name,
                              Func<T, string> convertToValue,
                              params string[] keywords)
        {
            return Profile(instance, name, convertToValue, null, keywords);
        }

        /// <summary>
        /// Every optional value defaults to null, and the operator's constructor replaces the null
        /// converter and keywords.
        /// </summary>
        public static IObservable<T> Profile<T>(this IObservable<T> instance,
                              string name,
                              Func<T, string> convertToValue = null,
                              string color = null,
                              string[] keywords = null)
        {
            var profiler = new ProfileOperator<T>(name, convertToValue, color, keywords);
            return profiler.AttachTo(instance);
        }
    }
}
