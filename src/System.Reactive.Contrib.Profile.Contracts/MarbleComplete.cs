/*
 * Records completion of a sequence; Value is left unset.
 */
using System.Runtime.Serialization;

namespace System.Reactive.Contrib.Profile.Contracts
{
    [DataContract(Namespace = Constants.DataNamespace, IsReference = true)]
    public class MarbleComplete : MarbleBase
    {
        internal MarbleComplete(string name, Func<TimeSpan> elapsed, Func<int> sequence) : base(name, NotificationKind.OnCompleted, elapsed, sequence) { }

        /// <summary>
        /// Public factory returning the base type; outside code uses this because the constructor
        /// is internal.
        /// </summary>
        public static MarbleBase Create(string name, Func<TimeSpan> elapsed, Func<int> sequence)
        {
            return new MarbleComplete(name, elapsed, sequence);
        }
    }
}
