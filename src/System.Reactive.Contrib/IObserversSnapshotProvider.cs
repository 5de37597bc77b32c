/*
 * Contract for a type that returns its current observers as an array.
 */
namespace System.Reactive.Contrib
{
    internal interface IObserversSnapshotProvider<T>
    {
        IObserver<T>[] TakeSnapshot();
    }
}
