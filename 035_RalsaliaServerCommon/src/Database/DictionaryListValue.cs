/*
 * Groups a sequence into a dictionary of lists keyed by a selector. Items keep their input order
 * within each list.
 */
using System;
using System.Collections.Generic;

namespace Ralsalia.Server.Common.Database
{
    public static class DictionaryListValue
    {
        public static IDictionary<TKey, IList<TValue>> CreateDictionary<TKey, TValue>(IEnumerable<TValue> list, Func<TValue, TKey> getValue)
        {
            var ret = new Dictionary<TKey, IList<TValue>>();
            foreach (var item in list)
            {
                var key = getValue(item);
                // A list is created the first time a key is seen.
                if (!ret.ContainsKey(key))
                {
                    ret.Add(key, new List<TValue>());
                }
                ret[key].Add(item);
            }
            return ret;
        }
    }
}
