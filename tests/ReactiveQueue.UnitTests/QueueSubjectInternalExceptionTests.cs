/*
 * Round-trips a QueueSubjectInternalException through BinaryFormatter and checks that
 * FailureSource survives serialization.
 */
using System.IO;
using System.Reactive.Contrib;
using System.Reactive.Subjects;
using System.Runtime.Serialization.Formatters.Binary;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace ReactiveQueue.UnitTests
{
    /// <summary>
    /// Covers QueueSubjectInternalException.
    /// </summary>
    [TestClass]
    public class QueueSubjectInternalExceptionTests
    {
        [TestMethod]
        public void Serialization_Test()
        {
            var original = new QueueSubjectInternalException(QueueSubjectExceptionType.QueueOverflow, "error");
            var formatter = new BinaryFormatter();
            QueueSubjectInternalException deserialized;
            using (var m = new MemoryStream()) {
                formatter.Serialize(m, original);
                // The stream is rewound after writing; without this, Deserialize would start
                // reading at the end of the data.
                m.Position = 0;

                deserialized = (QueueSubjectInternalException) formatter.Deserialize(m);
            }
            // Only FailureSource is compared; the message and any other state are not checked.
            Assert.AreEqual(original.FailureSource, deserialized.FailureSource);
        }
    }
}
