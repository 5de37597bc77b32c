/*
 * Records a value notification, turning the item into text with a strategy supplied by the caller.
 */
using System.Runtime.Serialization;

namespace System.Reactive.Contrib.Profile.Contracts
{
    [DataContract(Namespace = Constants.DataNamespace, IsReference = true)]
    public class MarbleNext : MarbleBase
    {
        internal MarbleNext(string name, Func<TimeSpan> elapsed, Func<int> sequence) : base(name, NotificationKind.OnNext, elapsed, sequence) { }

        public static MarbleBase Create<T>(string name, T item, Func<T, MarbleBase, string> valueStrategy, Func<TimeSpan> elapsed, Func<int> sequence)
        {
            // Built first so the strategy receives the marble and can read its stamped fields or
            // set Keywords, Color or IndexOrder.
            var marble = new MarbleNext(name, elapsed, sequence);
            marble.Value = valueStrategy.Invoke(item, marble);
            return marble;
        }
    }
}
