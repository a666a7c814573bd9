/*
 * Wraps a Queue<T> so that Dequeue, Enqueue, Clear and TrimExcess run under an exclusive write
 * lock and all read-only members under a shared read lock. The lock is a recursive
 * ReaderWriterLockSlim. TryDequeue and TryPeek test for emptiness and act under a single lock
 * hold, so nothing can empty the queue between the two steps. Enqueue logs a warning whenever the
 * count passes expectedMaxCount but never rejects an item. The public Enter/Exit methods let
 * callers group several calls under one lock.
 */
namespace Ralsalia.Common.DataStructures
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using log4net;
    using Ralsalia.Common.Exceptions;

    public class SyncQueue<T>
    {
        private static readonly ILog logger = log4net.LogManager.GetLogger(typeof(SyncQueue<T>));

        private readonly string name;

        private readonly Queue<T> queue;

        private readonly uint expectedMaxCount;

        private readonly ReaderWriterLockSlim rwLock;

        public SyncQueue(string name, uint expectedMaxCount)
            : this(name, new Queue<T>(), expectedMaxCount)
        {
        }

        /// <summary>
        /// The given queue is stored as is; code that keeps its own reference to it can change it
        /// without taking this lock.
        /// </summary>
        public SyncQueue(string name, Queue<T> queue, uint expectedMaxCount)
        {
            this.name = name;
            this.queue = queue;
            this.expectedMaxCount = expectedMaxCount;

            // Supports recursion so a thread holding the write lock can call Count or TryPeek;
            // taking the write lock while holding only the read lock still throws.
            this.rwLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        }

        #region Locking operations

        public void EnterReadLock()
        {
            try
            {
                this.rwLock.EnterReadLock();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                throw;
            }
        }

        public void ExitReadLock()
        {
            try
            {
                this.rwLock.ExitReadLock();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                throw;
            }
        }

        public void EnterWriteLock()
        {
            try
            {
                this.rwLock.EnterWriteLock();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                throw;
            }
        }

        public void ExitWriteLock()
        {
            try
            {
                this.rwLock.ExitWriteLock();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                throw;
            }
        }

        #endregion Locking operations

        #region Synchronized members

        public void Clear()
        {
            this.EnterWriteLock();
            try
            {
                this.queue.Clear();
            }
            finally
            {
                this.ExitWriteLock();
            }
        }

        public bool Contains(T item)
        {
            this.EnterReadLock();
            try
            {
                return this.queue.Contains(item);
            }
            finally
            {
                this.ExitReadLock();
            }
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            this.EnterReadLock();
            try
            {
                this.queue.CopyTo(array, arrayIndex);
            }
            finally
            {
                this.ExitReadLock();
            }
        }

        public int Count
        {
            get
            {
                this.EnterReadLock();
                try
                {
                    return this.queue.Count;
                }
                finally
                {
                    this.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// On an empty queue, Queue&lt;T&gt;.Dequeue throws InvalidOperationException, and it
        /// passes through after the lock is released.
        /// </summary>
        public T Dequeue()
        {
            this.EnterWriteLock();
            try
            {
                return this.queue.Dequeue();
            }
            finally
            {
                this.ExitWriteLock();
            }
        }

        /// <summary>
        /// Checking Count and dequeuing under the same write lock stops another consumer from
        /// taking the last item in between. On empty input it returns false with value set to
        /// default(T).
        /// </summary>
        public bool TryDequeue(out T value)
        {
            this.EnterWriteLock();
            try
            {
                if (this.queue.Count > 0)
                {
                    value = this.queue.Dequeue();
                    return true;
                }

                value = default(T);
                return false;
            }
            finally
            {
                this.ExitWriteLock();
            }
        }

        /// <summary>
        /// Returns the count read while the lock is still held, so a queue of 2 items yields 3
        /// after this call, unaffected by other threads.
        /// </summary>
        public int Enqueue(T item)
        {
            this.EnterWriteLock();
            try
            {
                this.queue.Enqueue(item);
                int count = this.queue.Count;
                if (count > this.expectedMaxCount)
                {
                    // Logged on every enqueue while the count stays above the threshold, not only
                    // the first time it is crossed.
                    logger.WarnFormat("Queue {0} has {1} entries, possible memory-leak, expected max entries is {2}", this.name, this.queue.Count, this.expectedMaxCount);
                }

                return count;
            }
            finally
            {
                this.ExitWriteLock();
            }
        }

        /// <summary>
        /// The read lock covers only the creation of the enumerator; iterating over it needs an
        /// outer EnterReadLock, or ToArray instead.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            this.EnterReadLock();
            try
            {
                return this.queue.GetEnumerator();
            }
            finally
            {
                this.ExitReadLock();
            }
        }

        public T Peek()
        {
            this.EnterReadLock();
            try
            {
                return this.queue.Peek();
            }
            finally
            {
                this.ExitReadLock();
            }
        }

        /// <summary>
        /// A read lock is enough because Peek does not modify the queue, so several threads can
        /// peek at once.
        /// </summary>
        public bool TryPeek(out T value)
        {
            this.EnterReadLock();
            try
            {
                if (this.queue.Count > 0)
                {
                    value = this.queue.Peek();
                    return true;
                }

                value = default(T);
                return false;
            }
            finally
            {
                this.ExitReadLock();
            }
        }

        /// <summary>
        /// Takes the write lock because trimming may reallocate the internal buffer.
        /// </summary>
        public void TrimExcess()
        {
            this.EnterWriteLock();
            try
            {
                this.queue.TrimExcess();
            }
            finally
            {
                this.ExitWriteLock();
            }
        }

        /// <summary>
        /// True for the same instance; otherwise obj is compared with the inner queue, so passing
        /// the wrapped Queue&lt;T&gt; itself can match, while another SyncQueue over the same queue
        /// does not.
        /// </summary>
        public override bool Equals(object obj)
        {
            this.EnterReadLock();
            try
            {
                return ReferenceEquals(this, obj) || this.queue.Equals(obj);
            }
            finally
            {
                this.ExitReadLock();
            }
        }

        public override int GetHashCode()
        {
            this.EnterReadLock();
            try
            {
                return this.queue.GetHashCode();
            }
            finally
            {
                this.ExitReadLock();
            }
        }

        public override string ToString()
        {
            this.EnterReadLock();
            try
            {
                return this.queue.ToString();
            }
            finally
            {
                this.ExitReadLock();
            }
        }

        /// <summary>
        /// Returns a snapshot copied under the read lock, which the caller can iterate without
        /// holding any lock.
        /// </summary>
        public T[] ToArray()
        {
            this.EnterReadLock();
            try
            {
                return this.queue.ToArray();
            }
            finally
            {
                this.ExitReadLock();
            }
        }

        #endregion Synchronized members
    }
}
