/*
 * Dictionary keyed by strings, with the usual add, lookup, remove and indexer members plus
 * enumerations of its keys and values.
 */
using System.Collections.Generic;

namespace Ralsalia.Common.DataStructures.Utf8Dictionary
{
    public interface IStringDictionary<T>
    {
        void Add(string key, T value);
        bool ContainsKey(string key);
        bool Remove(string key);
        bool TryGetValue(string key, out T value);

        int Count { get; }
        T this[string key] { get; set; }
        IEnumerable<string> Keys { get; }
        IEnumerable<T> Values { get; }
    }
}
