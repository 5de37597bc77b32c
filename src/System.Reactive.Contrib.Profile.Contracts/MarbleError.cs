/*
 * Records an error notification, storing the exception's text as the marble's value.
 */
using System.Runtime.Serialization;

namespace System.Reactive.Contrib.Profile.Contracts {
    [DataContract(Namespace = Constants.DataNamespace, IsReference = true)]
    public class MarbleError : MarbleBase
    {
        internal MarbleError(string name, Exception ex, Func<TimeSpan> elapsed, Func<int> sequence) : base(name, NotificationKind.OnError, elapsed, sequence)
        {
            // ToString includes type, message and stack trace; a null ex throws here.
            Value = ex.ToString();
        }

        /// <summary>
        /// Public entry point, since the constructor is internal.
        /// </summary>
        public static MarbleBase Create(string name, Exception ex, Func<TimeSpan> elapsed, Func<int> sequence) {
            return new MarbleError(name, ex, elapsed, sequence);
        }
    }
}
