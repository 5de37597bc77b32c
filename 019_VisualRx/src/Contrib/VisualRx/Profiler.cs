using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Diagnostics;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition;
using RxVisual.Contracts;

namespace RxVisual.Contrib
{
    internal class ProfileOperator<T>
    {
        private readonly string _name;
        private readonly string _color;
        private readonly string[] _keyworkds;
        private readonly Func<T, string> _convertToValue;
        [ImportMany]
        private IEnumerable<IMarbleAdapter> Adapters { get; set; }
        [ImportMany]
        private IEnumerable<ILogAdapter> Loggers { get; set; }

        public ProfileOperator(string name, Func<T, string> convertToValue, string color, string[] keywords)
        {
            if (keywords == null) keywords = new string[] { };
            if (convertToValue == null) convertToValue = item => item.ToString();
            _name = name;
            _convertToValue = convertToValue;
            _color = color;
            _keyworkds = keywords;

            Adapters = new[] { new MarbleQueueServiceAdapter() };
        }

        public IObservable<T> AttachTo(IObservable<T> instance)
        {
            return instance.Do
            (
                PublishOnNext,
                PublishError,
                PublishComplete
            );
        }


        public void PublishOnNext(T value)
        {
            var marble = MarbleNext.Create(_name, _convertToValue(value));
            Publish(marble);
        }
        public void PublishComplete()
        {
            var marble = MarbleComplete.Create(_name);
            Publish(marble);
        }
        public void PublishError(Exception ex)
        {
            var marble = MarbleError.Create(_name, ex);
            Publish(marble);
        }

        public void Publish(MarbleBase item)
        {
            item.Color = _color;
            item.Keywords = _keyworkds;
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
            if (Loggers == null) return;
            foreach (var logger in Loggers)
            {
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

    public static class ExtensionMethods
    {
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

        public static IObservable<T> Profile<T>(this IObservable<T> instance,
                              string name,
                              Func<T, string> convertToValue = null,
                              string color = null,
                              string[] keywords = null)
        {
            var profiler = new ProfileOperator<T>(name, convertToValue, color, keywords);
            var obs = profiler.AttachTo(instance);
            return obs;
        }
    }
}
