/*
 * Declares a sink that receives one line of text per Write call.
 */
namespace System.Reactive.Contrib.Profile.Contracts
{
    public interface ILogAdapter
    {
        void Write(string text);
    }
}
