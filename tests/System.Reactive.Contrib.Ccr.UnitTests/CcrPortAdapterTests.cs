/*
 * Unit tests checking that CcrPortAdapter<int> writes enqueued values into a CCR port and passes
 * values, empty-queue signals and posted exceptions to a mocked IReactiveQueueProvider<int>. Each
 * dequeuing test puts data in first, starts dequeuing, then sleeps 100 ms before the adapter is
 * disposed and the mock verified.
 */
using System.Linq.Expressions;
using System.Reactive.Contrib;
using System.Reactive.Contrib.Ccr;
using Microsoft.Ccr.Core;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Moq;

namespace System.Reactive.Contrib.Ccr.UnitTests
{
	[TestClass]
	public class CcrPortAdapterTests
	{
		[TestMethod]
		public void Enqueue_WithPort_WritesIntoPort()
		{
			var port = new Port<int>();

			using (var adapter = new CcrPortAdapter<int>(port, true))
			{
				// This should not throw
				adapter.Enqueue(10);
			}

			// A count of one shows the enqueued value reached the port given to the constructor.
			Assert.AreEqual(1, port.ItemCount);
		}

		/// OnPublish called
		[TestMethod]
		public void StartDequeing_WithQueueProvider_PublishesValue()
		{
			var mock = new Mock<IReactiveQueueProvider<int>>();
			StartDequeingOnAdapter(mock.Object);
			mock.Verify(x => x.OnPublish(12));
		}

		/// OnQueueIsEmpty called
		[TestMethod]
		public void StartDequeing_WithQueueProvider_SignalsOnEmptyQueue()
		{
			var mock = new Mock<IReactiveQueueProvider<int>>();
			StartDequeingOnAdapter(mock.Object);
			mock.Verify(x => x.OnQueueIsEmpty());
		}

		[TestMethod]
		public void StartDequeing_WithQueueProvider_PublishesException()
		{
			var portSet = new PortSet<int, Exception>();
			var mock = new Mock<IReactiveQueueProvider<int>>();

			var exception = new Exception("Test exception");

			using (var adapter = new CcrPortAdapter<int>(portSet))
			{
				// Posted before StartDequeuing, so the exception is already waiting when dequeuing
				// begins.
				portSet.Post(exception);
				adapter.StartDequeuing(mock.Object);
				System.Threading.Thread.Sleep(100);
			}

			mock.Verify(x => x.OnError(exception));
		}

		private static void StartDequeingOnAdapter(IReactiveQueueProvider<int> queueProviderMock)
		{
			// Shared by the publish and empty-queue tests, which verify different calls from the
			// same run.
			using (var adapter = new CcrPortAdapter<int>())
			{
				adapter.Enqueue(12);
				adapter.StartDequeuing(queueProviderMock);
				// Gives dequeuing time to reach the provider before Dispose.
				System.Threading.Thread.Sleep(100);
			}
		}
	}
}
