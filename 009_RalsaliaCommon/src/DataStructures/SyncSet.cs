/*
 * Wraps a HashSet<T> behind a recursive ReaderWriterLockSlim, forwarding each member to the inner
 * set. Add, Remove, RemoveWhere, Clear, TrimExcess and the four in-place set operations take the
 * exclusive write lock. Contains, Count, CopyTo and the subset, superset, overlap and equality
 * queries take the shared read lock. For set operations the argument sequence is enumerated while
 * the lock is held, so a slow sequence blocks other threads for that long. Only Add compares the
 * count with expectedMaxCount, and then only to log a warning.
 */
namespace Ralsalia.Common.DataStructures
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using log4net;
    using Ralsalia.Common.Exceptions;

    public class SyncSet<T>
    {
        private static readonly ILog logger = log4net.LogManager.GetLogger(typeof(SyncSet<T>));

        private readonly string name;

        private readonly HashSet<T> set;

        private readonly uint expectedMaxCount;

        private readonly ReaderWriterLockSlim rwLock;

        public SyncSet(string name, uint expectedMaxCount)
            : this(name, new HashSet<T>(), expectedMaxCount)
        {
        }

        /// <summary>
        /// The given set is kept by reference, including its equality comparer, so membership
        /// follows that comparer and outside references to the set bypass the lock.
        /// </summary>
        public SyncSet(string name, HashSet<T> set, uint expectedMaxCount)
        {
            this.name = name;
            this.set = set;
            this.expectedMaxCount = expectedMaxCount;

            // With recursion enabled, a thread holding the write lock, for example inside a
            // RemoveWhere predicate, can call read members of this set again without deadlocking.
            this.rwLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        }

        #region Locking operations

        /// <summary>
        /// Each failure is logged and rethrown unchanged; Enter and Exit calls must pair up on the
        /// same thread.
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

        #region Synchronized members

        public void Add(T value)
        {
            this.EnterWriteLock();
            try
            {
                // The bool from HashSet.Add is discarded, so a duplicate gives no signal and
                // leaves Count unchanged. Adding an existing value therefore never raises a new
                // warning by itself.
                this.set.Add(value);
                // A set of 50 with a threshold of 50 logs nothing; the 51st distinct value logs,
                // as does each later distinct add while above.
                if (this.set.Count > this.expectedMaxCount)
                {
                    logger.WarnFormat("HashSet {0} has {1} entries, possible memory-leak, expected max entries is {2}", this.name, this.set.Count, this.expectedMaxCount);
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
                this.set.Clear();
            }
            finally
            {
                this.ExitWriteLock();
            }
        }

        /// <summary>
        /// Read without the lock because a HashSet's comparer is fixed when the set is built.
        /// </summary>
        public IEqualityComparer<T> Comparer
        {
            get { return this.set.Comparer; }
        }

        public bool Contains(T value)
        {
            this.EnterReadLock();
            try
            {
                return this.set.Contains(value);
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
                this.set.CopyTo(array, arrayIndex);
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
                    return this.set.Count;
                }
                finally
                {
                    this.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Another SyncSet is unwrapped so the inner sets are compared. HashSet&lt;T&gt; keeps
        /// reference equality here, so it is true only when both wrap the same set. Only this set's
        /// lock is held.
        /// </summary>
        public override bool Equals(object obj)
        {
            this.EnterReadLock();
            try
            {
                var other = obj as SyncSet<T>;
                return this.set.Equals(other != null ? other.set : obj);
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
                return this.set.GetHashCode();
            }
            finally
            {
                this.ExitReadLock();
            }
        }

        /// <summary>
        /// Removes every element found in the sequence; the sequence is enumerated under the write
        /// lock.
        /// </summary>
        public void ExceptWith(IEnumerable<T> enumerable)
        {
            this.EnterWriteLock();
            try
            {
                this.set.ExceptWith(enumerable);
            }
            finally
            {
                this.ExitWriteLock();
            }
        }

        /// <summary>
        /// The read lock is released on return, before any MoveNext, so callers hold EnterReadLock
        /// for the whole enumeration.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            this.EnterReadLock();
            try
            {
                return this.set.GetEnumerator();
            }
            finally
            {
                this.ExitReadLock();
            }
        }

        /// <summary>
        /// Keeps only elements also in other, for example {1,2,3} with {2,3,4} leaves {2,3}; the
        /// write lock blocks readers for the whole pass over other.
        /// </summary>
        public void IntersectWith(IEnumerable<T> other)
        {
            this.EnterWriteLock();
            try
            {
                this.set.IntersectWith(other);
            }
            finally
            {
                this.ExitWriteLock();
            }
        }

        /// <summary>
        /// Queries like this one only read the set, so they share the read lock with each other;
        /// other is enumerated while it is held.
        /// </summary>
        public bool IsProperSubsetOf(IEnumerable<T> other)
        {
            this.EnterReadLock();
            try
            {
                return this.set.IsProperSubsetOf(other);
            }
            finally
            {
                this.ExitReadLock();
            }
        }

        public bool IsProperSupersetOf(IEnumerable<T> other)
        {
            this.EnterReadLock();
            try
            {
                return this.set.IsProperSupersetOf(other);
            }
            finally
            {
                this.ExitReadLock();
            }
        }

        public bool IsSubsetOf(IEnumerable<T> other)
        {
            this.EnterReadLock();
            try
            {
                return this.set.IsSubsetOf(other);
            }
            finally
            {
                this.ExitReadLock();
            }
        }

        public bool IsSupersetOf(IEnumerable<T> other)
        {
            this.EnterReadLock();
            try
            {
                return this.set.IsSupersetOf(other);
            }
            finally
            {
                this.ExitReadLock();
            }
        }

        public bool Overlaps(IEnumerable<T> other)
        {
            this.EnterReadLock();
            try
            {
                return this.set.Overlaps(other);
            }
            finally
            {
                this.ExitReadLock();
            }
        }

        public bool Remove(T value)
        {
            this.EnterWriteLock();
            try
            {
                return this.set.Remove(value);
            }
            finally
            {
                this.ExitWriteLock();
            }
        }

        /// <summary>
        /// The predicate runs while the write lock is held, so it can read this set again through
        /// recursion but blocks every other thread until it finishes. Returns how many elements
        /// were removed.
        /// </summary>
        public int RemoveWhere(Predicate<T> match)
        {
            this.EnterWriteLock();
            try
            {
                return this.set.RemoveWhere(match);
            }
            finally
            {
                this.ExitWriteLock();
            }
        }

        public bool SetEquals(IEnumerable<T> other)
        {
            this.EnterReadLock();
            try
            {
                return this.set.SetEquals(other);
            }
            finally
            {
                this.ExitReadLock();
            }
        }

        /// <summary>
        /// Leaves elements in exactly one of the two, so {1,2,3} with {3,4} becomes {1,2,4}. The
        /// count can grow without the expectedMaxCount check that Add makes.
        /// </summary>
        public void SymmetricExceptWith(IEnumerable<T> other)
        {
            this.EnterWriteLock();
            try
            {
                this.set.SymmetricExceptWith(other);
            }
            finally
            {
                this.ExitWriteLock();
            }
        }

        public override string ToString()
        {
            this.EnterReadLock();
            try
            {
                return this.set.ToString();
            }
            finally
            {
                this.ExitReadLock();
            }
        }

        /// <summary>
        /// Write lock because trimming rebuilds the internal storage.
        /// </summary>
        public void TrimExcess()
        {
            this.EnterWriteLock();
            try
            {
                this.set.TrimExcess();
            }
            finally
            {
                this.ExitWriteLock();
            }
        }

        /// <summary>
        /// Adds every element of other, so {1,2} with {2,3} gives {1,2,3}; like SymmetricExceptWith
        /// it never logs the size warning.
        /// </summary>
        public void UnionWith(IEnumerable<T> other)
        {
            this.EnterWriteLock();
            try
            {
                this.set.UnionWith(other);
            }
            finally
            {
                this.ExitWriteLock();
            }
        }

        #endregion Synchronized members
    }
}
