/*
 * Serializable base for recorded notifications: each subclass fixes the kind, and the shared
 * constructor stamps the name, offset and sequence number.
 */
using System.Runtime.Serialization;

namespace System.Reactive.Contrib.Profile.Contracts
{
    /// <summary>
    /// IsReference keeps object identity when serialized; the KnownType entries let a MarbleBase
    /// parameter carry any of the three subclasses.
    /// </summary>
    [DataContract(Namespace = Constants.DataNamespace, IsReference = true)]
    [KnownType(typeof(MarbleError))]
    [KnownType(typeof(MarbleComplete))]
    [KnownType(typeof(MarbleNext))]
    public abstract class MarbleBase
    {
        internal MarbleBase(string name, NotificationKind kind, Func<TimeSpan> elapsed, Func<int> sequence)
        {
            Name = name;
            Kind = kind;
            // Both delegates run once here, so Offset and Sequesnce capture the moment the marble
            // is created.
            Offset = elapsed.Invoke();
            Sequesnce = sequence.Invoke();
        }

        /// <summary>
        /// The internal setter lets subclasses and factories fill it after construction.
        /// </summary>
        [DataMember]
        public string Value { get; internal set; }

        [DataMember]
        public string Name { get; private set; }

        [DataMember]
        public NotificationKind Kind { get; private set; }

        [DataMember]
        public TimeSpan Offset { get; private set; }
        
        [DataMember]
        public int Sequesnce { get; private set; }

        [DataMember]
        public string[] Keywords { get; set; }

        [DataMember]
        public string Color { get; set; }

        [DataMember]
        public double IndexOrder { get; set; }
    }
}
