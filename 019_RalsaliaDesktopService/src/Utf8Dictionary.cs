using System.Collections.Generic;
using System.Linq;

namespace Ralsalia.Common.DataStructures.Utf8Dictionary
{
    /// <summary>
    /// A string-keyed dictionary that keeps its keys as UTF-8 bytes (Utf8Key), which saves memory
    /// for the many paths of a manifest. The flag chooses case-sensitive keys.
    /// </summary>
    public class Utf8Dictionary<T> : IStringDictionary<T>
    {
        private readonly Dictionary<Utf8Key, T> items = new Dictionary<Utf8Key, T>();
        private readonly bool caseSensitive;

        public Utf8Dictionary(bool caseSensitive)
        {
            this.caseSensitive = caseSensitive;
        }

        private Utf8Key Key(string key)
        {
            return new Utf8Key(key, caseSensitive);
        }

        public void Add(string key, T value) { items.Add(Key(key), value); }
        public bool ContainsKey(string key) { return items.ContainsKey(Key(key)); }
        public bool Remove(string key) { return items.Remove(Key(key)); }
        public bool TryGetValue(string key, out T value) { return items.TryGetValue(Key(key), out value); }
        public int Count { get { return items.Count; } }

        public T this[string key]
        {
            get { return items[Key(key)]; }
            set { items[Key(key)] = value; }
        }

        public IEnumerable<string> Keys { get { return items.Keys.Select(k => k.ToString()); } }
        public IEnumerable<T> Values { get { return items.Values; } }
    }
}
