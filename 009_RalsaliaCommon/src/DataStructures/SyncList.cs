/*
 * Wraps an IList<T> so that every read member holds a shared read lock and every mutating member
 * holds an exclusive write lock. The lock is a recursive ReaderWriterLockSlim. The Enter/Exit
 * methods are public, so callers can hold the lock across several calls, such as a check-then-add
 * or a whole enumeration. Going over expectedMaxCount only logs a warning; the list is never
 * capped. The lock is left out of serialized state and rebuilt in OnDeserialization, so a
 * deserialized instance is usable only after that callback has run.
 */
namespace Ralsalia.Common.DataStructures
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System.Threading;
    using log4net;
    using Ralsalia.Common.Exceptions;

    [Serializable]
    public class SyncList<T> :
        IList<T>,
        IDeserializationCallback
    {
        private static readonly ILog logger = log4net.LogManager.GetLogger(typeof(SyncList<T>));

        private readonly string name;

        /// <summary>
        /// The constructor that takes a list keeps the caller's reference, so any access through
        /// that reference bypasses this lock.
        /// </summary>
        private readonly IList<T> list;

        /// <summary>
        /// Warning threshold only. For example, with 100, adding the 101st item logs a warning, and
        /// every later Add or Insert logs again while the count stays above 100.
        /// </summary>
        private readonly uint expectedMaxCount;

        /// <summary>
        /// The lock does not survive serialization; it is null after deserialization until
        /// OnDeserialization assigns a new one.
        /// </summary>
        [NonSerialized]
        private ReaderWriterLockSlim rwLock;

        public SyncList(string name, uint expectedMaxCount)
            : this(name, new List<T>(), expectedMaxCount)
        {
        }

        public SyncList(string name, IList<T> list, uint expectedMaxCount)
        {
            this.name = name;
            this.list = list;
            this.expectedMaxCount = expectedMaxCount;

            // Recursion lets a thread that holds the write lock call Add or Count without
            // deadlocking. A thread holding only the read lock still cannot take the write lock;
            // ReaderWriterLockSlim throws LockRecursionException instead.
            this.rwLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        }

        #region Locking operations

        /// <summary>
        /// Failures such as LockRecursionException are logged and rethrown unchanged. Every Enter
        /// must be matched by one Exit on the same thread, because exiting a lock the thread does
        /// not hold throws SynchronizationLockException.
        /// </summary>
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

        #region IList<T> Members

        /// <summary>
        /// The read lock is released as soon as the enumerator is returned, so iterating is not
        /// covered by it; callers wrap the whole loop in EnterReadLock/ExitReadLock.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            this.EnterReadLock();
            try
            {
                return this.list.GetEnumerator();
            }
            finally
            {
                this.ExitReadLock();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            this.EnterReadLock();
            try
            {
                return this.list.GetEnumerator();
            }
            finally
            {
                this.ExitReadLock();
            }
        }

        public void Add(T item)
        {
            this.EnterWriteLock();
            try
            {
                this.list.Add(item);
                // Checked after the add, while the write lock is still held, so the count in the
                // message is exact.
                if (this.list.Count > this.expectedMaxCount)
                {
                    logger.WarnFormat("List {0} has {1} entries, possible memory-leak, expected max entries is {2}", this.name, this.list.Count, this.expectedMaxCount);
                }

            }
            finally
            {
                this.ExitWriteLock();
            }
        }

        public void Clear()
        {
            this.EnterWriteLock();
            try
            {
                this.list.Clear();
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
                return this.list.Contains(item);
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
                this.list.CopyTo(array, arrayIndex);
            }
            finally
            {
                this.ExitReadLock();
            }
        }

        public bool Remove(T item)
        {
            this.EnterWriteLock();
            try
            {
                return this.list.Remove(item);
            }
            finally
            {
                this.ExitWriteLock();
            }
        }

        public int Count
        {
            get
            {
                this.EnterReadLock();
                try
                {
                    return this.list.Count;
                }
                finally
                {
                    this.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Taken without the lock because it only reports a property of the wrapped list.
        /// </summary>
        public bool IsReadOnly
        {
            get { return this.list.IsReadOnly; }
        }

        public int IndexOf(T item)
        {
            this.EnterReadLock();
            try
            {
                return this.list.IndexOf(item);
            }
            finally
            {
                this.ExitReadLock();
            }
        }

        public void Insert(int index, T item)
        {
            this.EnterWriteLock();
            try
            {
                this.list.Insert(index, item);
                if (this.list.Count > this.expectedMaxCount)
                {
                    logger.WarnFormat("List {0} has {1} entries, possible memory-leak, expected max entries is {2}", this.name, this.list.Count, this.expectedMaxCount);
                }

            }
            finally
            {
                this.ExitWriteLock();
            }
        }

        public void RemoveAt(int index)
        {
            this.EnterWriteLock();
            try
            {
                this.list.RemoveAt(index);
            }
            finally
            {
                this.ExitWriteLock();
            }
        }

        public T this[int index]
        {
            get
            {
                this.EnterReadLock();
                try
                {
                    return this.list[index];
                }
                finally
                {
                    this.ExitReadLock();
                }
            }
            set
            {
                this.EnterWriteLock();
                try
                {
                    this.list[index] = value;
                    // Replacing an element does not change Count, so this warning fires only if
                    // the list was already over the limit.
                    if (this.list.Count > this.expectedMaxCount)
                    {
                        logger.WarnFormat("List {0} has {1} entries, possible memory-leak, expected max entries is {2}", this.name, this.list.Count, this.expectedMaxCount);
                    }
                }
                finally
                {
                    this.ExitWriteLock();
                }
            }
        }

        #endregion

        /// <summary>
        /// Another SyncList is unwrapped so the two inner lists are compared. With the default
        /// List&lt;T&gt;, that is a reference comparison, so two wrappers are equal only when they
        /// share one inner list. Only this instance's lock is taken.
        /// </summary>
        public override bool Equals(object obj)
        {
            this.EnterReadLock();
            try
            {
                SyncList<T> other = obj as SyncList<T>;
                return this.list.Equals(other != null ? other.list : obj);
            }
            finally
            {
                this.ExitReadLock();
            }
        }

        /// <summary>
        /// Delegates to the same inner list as Equals, so equal instances hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            this.EnterReadLock();
            try
            {
                return this.list.GetHashCode();
            }
            finally
            {
                this.ExitReadLock();
            }
        }

        /// <summary>
        /// Recreates the non-serialized lock with the same recursion policy as the constructor.
        /// </summary>
        public void OnDeserialization(object sender)
        {
            this.rwLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        }

        public override string ToString()
        {
            this.EnterReadLock();
            try
            {
                return this.list.ToString();
            }
            finally
            {
                this.ExitReadLock();
            }
        }
    }
}
