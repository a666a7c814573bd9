using System.Collections;
using System.Collections.Generic;

namespace Ralsalia.Common.DataStructures
{
    /// <summary>
    /// A dictionary whose every call locks the dictionary itself, so a caller that locks it too
    /// can make a read-modify-write or an enumeration atomic. Enumeration goes over a copy.
    /// </summary>
    public class SyncDictionary<TKey, TValue> : IDictionary<TKey, TValue>
    {
        private Dictionary<TKey, TValue> dictionary = new Dictionary<TKey, TValue>();

        public TValue this[TKey key]
        {
            get { lock (this) return dictionary[key]; }
            set { lock (this) dictionary[key] = value; }
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            lock (this) return dictionary.TryGetValue(key, out value);
        }

        public bool Remove(TKey key)
        {
            lock (this) return dictionary.Remove(key);
        }

        public SyncDictionary()
        {
        }

        public SyncDictionary(int capacity)
        {
            dictionary = new Dictionary<TKey, TValue>(capacity);
        }

        public SyncDictionary(IEqualityComparer<TKey> comparer)
        {
            dictionary = new Dictionary<TKey, TValue>(comparer);
        }

        public ICollection<TKey> Keys
        {
            get { lock (this) return new List<TKey>(dictionary.Keys); }
        }

        public ICollection<TValue> Values
        {
            get { lock (this) return new List<TValue>(dictionary.Values); }
        }

        public int Count
        {
            get { lock (this) return dictionary.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public void Add(TKey key, TValue value)
        {
            lock (this) dictionary.Add(key, value);
        }

        public bool ContainsKey(TKey key)
        {
            lock (this) return dictionary.ContainsKey(key);
        }

        public void Add(KeyValuePair<TKey, TValue> item)
        {
            Add(item.Key, item.Value);
        }

        public void Clear()
        {
            lock (this) dictionary.Clear();
        }

        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            lock (this) return ((ICollection<KeyValuePair<TKey, TValue>>)dictionary).Contains(item);
        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            lock (this) ((ICollection<KeyValuePair<TKey, TValue>>)dictionary).CopyTo(array, arrayIndex);
        }

        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            lock (this) return ((ICollection<KeyValuePair<TKey, TValue>>)dictionary).Remove(item);
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            lock (this) return new List<KeyValuePair<TKey, TValue>>(dictionary).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
