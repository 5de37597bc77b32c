/*
 * Lists the three kinds of notification a marble can record.
 */
using System.Runtime.Serialization;

namespace System.Reactive.Contrib.Profile.Contracts
{
    [DataContract]
    public enum NotificationKind
    {
        [EnumMember]
        OnNext,

        [EnumMember]
        OnError,

        [EnumMember]
        OnCompleted
    }
}
