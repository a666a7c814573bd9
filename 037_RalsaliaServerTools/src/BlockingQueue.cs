using System.Collections.Concurrent;

namespace Ralsalia.Server.Tools
{
	/// <summary>
	/// A bounded queue between a producer and its workers: Enqueue waits while the queue is full,
	/// Dequeue waits while it is empty, and once the queue is closed and drained Dequeue returns
	/// the default value (null), which tells a worker to stop.
	/// </summary>
	public class BlockingQueue<T>
	{
		private readonly BlockingCollection<T> items;

		public BlockingQueue(int capacity)
		{
			items = new BlockingCollection<T>(capacity);
		}

		public void Enqueue(T item)
		{
			items.Add(item);
		}

		public T Dequeue()
		{
			T item;
			return items.TryTake(out item, -1) ? item : default(T);
		}

		public void Close()
		{
			items.CompleteAdding();
		}
	}
}
