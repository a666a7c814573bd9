using System.Collections.Generic;
using System.Threading;

namespace Ralsalia.Common.DataStructures
{
    /// <summary>
    /// A bounded FIFO queue shared by producers and worker threads: Enqueue waits while the queue
    /// is full, Dequeue waits while it is empty.
    /// </summary>
    public class BlockingQueue<T>
    {
        private readonly Queue<T> items = new Queue<T>();
        private readonly int capacity;

        public BlockingQueue(int capacity)
        {
            this.capacity = capacity;
        }

        public void Enqueue(T item)
        {
            lock (items)
            {
                while (items.Count >= capacity)
                    Monitor.Wait(items);
                items.Enqueue(item);
                Monitor.PulseAll(items);
            }
        }

        /// <summary>
        /// Takes the oldest item; wasAsked tells whether the caller had to wait for it.
        /// </summary>
        public T Dequeue(out bool wasAsked)
        {
            lock (items)
            {
                wasAsked = items.Count == 0;
                while (items.Count == 0)
                    Monitor.Wait(items);
                T item = items.Dequeue();
                Monitor.PulseAll(items);
                return item;
            }
        }
    }
}
