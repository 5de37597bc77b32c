/*
 * Exception tagged with a QueueSubjectExceptionType that identifies which part failed. The tag
 * survives serialization: GetObjectData writes it under a fixed key, and the protected constructor
 * reads it back.
 */
using System.Runtime.Serialization;

namespace System.Reactive.Contrib
{
    [Serializable]
    public class QueueSubjectInternalException : Exception, ISerializable
    {
        private const string FAILURE_SOURCE_PROPERTY = "FailureSource";

        public QueueSubjectExceptionType FailureSource { get; private set; }


        public QueueSubjectInternalException(
            QueueSubjectExceptionType failureSource,
            string message) :
            this(failureSource, message, null)
        {
        }

        public QueueSubjectInternalException(
            QueueSubjectExceptionType failureSource, 
            string message, 
            Exception innerException) : 
            base(message, innerException)
        {
            FailureSource = failureSource;
        }

        protected QueueSubjectInternalException(
            SerializationInfo info,
            StreamingContext context) :
            base(info, context)
        {
            // The key must match the one written in GetObjectData, or deserialization cannot find
            // the value.
            FailureSource = (QueueSubjectExceptionType)info.GetValue(FAILURE_SOURCE_PROPERTY, typeof(QueueSubjectExceptionType));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Base data is written first so the message and inner exception are kept alongside
            // FailureSource.
            base.GetObjectData(info, context);

            info.AddValue(FAILURE_SOURCE_PROPERTY, FailureSource);
        }
    }
}
