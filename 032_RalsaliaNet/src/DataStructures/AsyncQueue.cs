using System;
using System.Collections.Generic;

namespace Ralsalia.Common.DataStructures
{
    /// <summary>
    /// A queue whose consumer need not wait: Dequeue either hands out the next item at once
    /// (Completed) or registers the callback, which the next Enqueue runs with its item (Pending).
    /// </summary>
    public class AsyncQueue<T>
    {
        private readonly Queue<T> items = new Queue<T>();
        private readonly Queue<Action<T>> waiting = new Queue<Action<T>>();

        public void Enqueue(T item)
        {
            Action<T> consumer;
            lock (items)
            {
                if (waiting.Count == 0)
                {
                    items.Enqueue(item);
                    return;
                }
                consumer = waiting.Dequeue();
            }
            consumer(item);
        }

        public AsyncStatus Dequeue(Action<T> callback, out T item)
        {
            lock (items)
            {
                if (items.Count > 0)
                {
                    item = items.Dequeue();
                    return AsyncStatus.Completed;
                }
                waiting.Enqueue(callback);
                item = default(T);
                return AsyncStatus.Pending;
            }
        }
    }
}
