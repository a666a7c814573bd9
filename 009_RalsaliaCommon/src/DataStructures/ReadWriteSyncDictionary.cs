/*
 * Wraps an IDictionary so that each read and write goes through one ReaderWriterLockSlim. Reads
 * such as lookups, Count and TryGetValue share the read lock, while Add, Remove, Clear and the
 * indexer setter take the write lock. Enumeration, Keys and Values copy the contents while the
 * read lock is held, so callers iterate a snapshot with no lock held. The lock methods are public,
 * so a caller can hold the write lock around several calls to make them one step. Each adding path
 * logs a warning once the entry count passes a configured ceiling.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using log4net;

namespace Ralsalia.Common.DataStructures
{
	public class ReadWriteSyncDictionary<TKey, TValue> : IDictionary<TKey, TValue>
	{
		#region Members and constructors

		/// <summary>
		/// Shared by all instances of the same closed generic type and used both for lock failures
		/// and for the size warnings.
		/// </summary>
		private static readonly ILog logger = LogManager.GetLogger(typeof(ReadWriteSyncDictionary<TKey, TValue>));

		/// <summary>
		/// Only used to identify this instance in the size warning.
		/// </summary>
		private readonly string name;
		/// <summary>
		/// Holds the instance passed in, not a copy.
		/// </summary>
		private readonly IDictionary<TKey, TValue> dictionary;
		/// <summary>
		/// Soft ceiling for the entry count that only triggers a warning and never rejects an add.
		/// The int count is compared against it as a long, so the uint.MaxValue default can never
		/// be exceeded.
		/// </summary>
		private readonly uint expectedMaxCount;
		private readonly ReaderWriterLockSlim rwLock;

		public ReadWriteSyncDictionary (string name) : this(name, new Dictionary<TKey, TValue>(), uint.MaxValue) { }
		public ReadWriteSyncDictionary (string name, uint expectedMaxCount) : this(name, new Dictionary<TKey, TValue>(), expectedMaxCount) { }

		public ReadWriteSyncDictionary (string name, IDictionary<TKey, TValue> dictionary, uint expectedMaxCount)
		{
			this.name = name;
			this.dictionary = dictionary;
			this.expectedMaxCount = expectedMaxCount;
			// Recursion is allowed so that a thread that already holds the lock through the public
			// Enter methods can still call Add, Remove or the indexer without a
			// LockRecursionException.
			rwLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
		}

		#endregion
        
        /// <summary>
        /// Logs and rethrows any failure from the lock. One example is the exception that
        /// ReaderWriterLockSlim raises when recursion rules are broken.
        /// </summary>
        public void EnterReadLock()
        {
            try
            {
                rwLock.EnterReadLock();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Each call must match an earlier EnterReadLock on the same thread. Otherwise
        /// ReaderWriterLockSlim throws, and the error is logged and rethrown.
        /// </summary>
        public void ExitReadLock()
        {
            try
            {
                rwLock.ExitReadLock();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Callers can hold this around a sequence of calls, such as a ContainsKey followed by an
        /// Add, so that no other thread can change the contents in between.
        /// </summary>
        public void EnterWriteLock()
        {
            try
            {
                rwLock.EnterWriteLock();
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
                rwLock.ExitWriteLock();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                throw;
            }
        }

		#region IDictionary<TKey,TValue> Members

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            EnterReadLock();
            try
            {
                // The pairs are copied into a List under the read lock and the lock is released on
                // return. Changes made after this call are therefore not seen by the enumerator,
                // and iterating never blocks writers.
                return new List<KeyValuePair<TKey, TValue>>(dictionary).GetEnumerator();
            }
            finally
            {
                ExitReadLock();
            }
        }
		
        IEnumerator IEnumerable.GetEnumerator()
        {
            EnterReadLock();
            try
            {
                return new List<KeyValuePair<TKey, TValue>>(dictionary).GetEnumerator();
            }
            finally
            {
                ExitReadLock();
            }
        }

		public void Add(KeyValuePair<TKey, TValue> item)
		{
			EnterWriteLock();
			try
			{
				dictionary.Add(item);

				// For example, with expectedMaxCount 100, the add that makes 101 entries logs a
				// warning, and so does every later add while the count stays above 100.
				if (dictionary.Count > expectedMaxCount)
					logger.WarnFormat("Dictionary {0} has {1} entries, possible memory-leak, expected max entries is {2}",
						name, dictionary.Count, expectedMaxCount);
			}
			finally
			{
				ExitWriteLock();
			}
		}

		public void Clear()
		{
			EnterWriteLock();
			try
			{
				dictionary.Clear();
			}
			finally
			{
				ExitWriteLock();
			}
		}

		public bool Contains(KeyValuePair<TKey, TValue> item)
		{
			EnterReadLock();
			try
			{
				return dictionary.Contains(item);
			}
			finally
			{
				ExitReadLock();
			}
		}

		public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
		{
			EnterReadLock();
			try
			{
				dictionary.CopyTo(array, arrayIndex);
			}
			finally
			{
				ExitReadLock();
			}
		}

		public bool Remove(KeyValuePair<TKey, TValue> item)
		{
			EnterWriteLock();
			try
			{
				return dictionary.Remove(item);
			}
			finally
			{
				ExitWriteLock();
			}
		}

		public int Count
		{
			get
			{
				EnterReadLock();
				try
				{
					return dictionary.Count;
				}
				finally
				{
					ExitReadLock();
				}
			}
		}

		public bool IsReadOnly
		{
			// Read without the lock because it only forwards the wrapped dictionary's flag.
			get { return dictionary.IsReadOnly; }
		}

		public bool ContainsKey(TKey key)
		{
			EnterReadLock();
			try
			{
				return dictionary.ContainsKey(key);
			}
			finally
			{
				ExitReadLock();
			}
		}

		public void Add(TKey key, TValue value)
		{
			EnterWriteLock();
			try
			{
				dictionary.Add(key, value);

				if (dictionary.Count > expectedMaxCount)
					logger.WarnFormat("Dictionary {0} has {1} entries, possible memory-leak, expected max entries is {2}",
						name, dictionary.Count, expectedMaxCount);
			}
			finally
			{
				ExitWriteLock();
			}
		}

		public bool Remove(TKey key)
		{
			EnterWriteLock();
			try
			{
				return dictionary.Remove(key);
			}
			finally
			{
				ExitWriteLock();
			}
		}

		public bool TryGetValue(TKey key, out TValue value)
		{
			EnterReadLock();
			try
			{
				return dictionary.TryGetValue(key, out value);
			}
			finally
			{
				ExitReadLock();
			}
		}

		public TValue this[TKey key]
		{
			get
			{
				EnterReadLock();
				try
				{
					return dictionary[key];
				}
				finally
				{
					ExitReadLock();
				}
			}

			set
			{
				EnterWriteLock();
				try
				{
					// The setter can insert a new key as well as overwrite one, so it repeats the
					// same size check as Add.
					dictionary[key] = value;

					if (dictionary.Count > expectedMaxCount)
						logger.WarnFormat("Dictionary {0} has {1} entries, possible memory-leak, expected max entries is {2}",
							name, dictionary.Count, expectedMaxCount);
				}
				finally
				{
					ExitWriteLock();
				}
			}
		}

		public ICollection<TKey> Keys
		{
			get
			{
				EnterReadLock();
				try
				{
					// A read-only copy, so later changes to the dictionary do not show in the
					// returned collection, and it cannot be used to modify the dictionary.
					return new List<TKey>(dictionary.Keys).AsReadOnly();
				}
				finally
				{
					ExitReadLock();
				}
			}
		}

		public ICollection<TValue> Values
		{
			get
			{
				EnterReadLock();
				try
				{
					return new List<TValue>(dictionary.Values).AsReadOnly();
				}
				finally
				{
					ExitReadLock();
				}
			}
		}

		#endregion

        public override bool Equals(object obj)
        {
            EnterReadLock();
            try
            {
                // True when obj is this wrapper itself, otherwise the answer of the wrapped
                // dictionary's own Equals.
                return ReferenceEquals(this, obj) || dictionary.Equals(obj);
            }
            finally
            {
                ExitReadLock();
            }
        }

        public override int GetHashCode()
        {
            EnterReadLock();
            try
            {
                return dictionary.GetHashCode();
            }
            finally
            {
                ExitReadLock();
            }
        }

        public override string ToString()
        {
            EnterReadLock();
            try
            {
                return dictionary.ToString();
            }
            finally
            {
                ExitReadLock();
            }
        }
	}
}
