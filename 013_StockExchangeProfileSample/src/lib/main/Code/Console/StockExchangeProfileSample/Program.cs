namespace Privero.Samples
{
    using System;
    using System.Reactive.Contrib.Profiling;
    using System.Reactive.Contrib.Profiling.Contracts;
    using System.Reactive.Contrib.Profiling.Proxies;
    using System.Reactive.Linq;

    class Program
    {
        static void Main(string[] args)
        {
            var task = ProfileSettings.Initialize(ProfileWcfDiscoveryProxy.Create());
			task.Wait();
			var observable = Program
                .StockProvider()
				.Buffer(2, 1)
                .Profile("Stock", ProfileOptions.Observable)
                .Subscribe(_ => Console.Write("."));

            Console.ReadKey();
            GC.KeepAlive(observable);
        }

        public static IObservable<double> StockProvider()
        {
            var rnd = new Random();

            return Observable.Generate(
                100.0,
                i => i > 0.0,
                i => i + rnd.NextDouble() - 0.5,
                i => i,
                i => TimeSpan.FromSeconds(0.01));
        }
    }
}
