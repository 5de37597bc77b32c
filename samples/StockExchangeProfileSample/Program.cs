/*
 * Emits a random-walk price every 10 ms, pairs each price with the one before it, runs the pairs
 * through Profile("Stock") and prints a dot per pair until a key is pressed.
 */
namespace Privero.Samples
{
    using System;
    using System.Reactive.Linq;
    using RxVisual.Contrib;

    class Program
    {
        static void Main(string[] args)
        {
			var subscription = Program
                .StockProvider()
				.Buffer(2, 1)
                .Profile("Stock")
                .Subscribe(_ => Console.Write("."));

            Console.ReadKey();
            // Keeps the subscription reachable until the key press.
            GC.KeepAlive(subscription);
        }

        public static IObservable<double> StockProvider()
        {
            var rnd = new Random();

            // Starts at 100 and adds a step in [-0.5, 0.5); the sequence completes once the price
            // reaches zero or below.
            return Observable.Generate(
                100.0,
                i => i > 0.0,
                i => i + rnd.NextDouble() - 0.5,
                i => i,
                i => TimeSpan.FromSeconds(0.01));
        }
    }
}
