using System.Collections;
using System.Collections.Generic;

namespace Ralsalia.Common.DataStructures
{
    /// <summary>
    /// A dictionary whose every call locks the dictionary itself, so a caller that locks it too
    /// can make a read-modify-write or an enumeration atomic. Enumeration goes over a copy.
    /// </summary>
    public class SyncDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
    {
        private readonly Dictionary<TKey, TValue> dictionary = new Dictionary<TKey, TValue>();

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
