using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.Dedup
{
    /// <summary>
    /// The paths that share a signature, kept in memory in the order they were added. Compress
    /// keeps only signatures seen more than once, and GetNext then hands their paths out one by
    /// one, dropping a signature once its last path is taken.
    /// </summary>
    public class MemoryBasedInternalDedupDictionary : IInternalDedupDictionary
    {
        private readonly Dictionary<Signature, Queue<KeyValuePair<string, EntryType>>> data = new Dictionary<Signature, Queue<KeyValuePair<string, EntryType>>>();
        private readonly Dictionary<Signature, Queue<KeyValuePair<string, EntryType>>> meta = new Dictionary<Signature, Queue<KeyValuePair<string, EntryType>>>();

        /// <summary>
        /// True only for the first path added under the signature.
        /// </summary>
        public bool AddDataInternalDedup(Signature signature, string path)
        {
            return Add(data, signature, path, EntryType.File);
        }

        public bool AddMetaInternalDedup(Signature signature, string path, EntryType type)
        {
            return Add(meta, signature, path, type);
        }

        public string GetNextDataInternalDedup(Signature signature)
        {
            EntryType type;
            return GetNext(data, signature, out type);
        }

        public string GetNextMetaInternalDedup(Signature signature, out EntryType type)
        {
            return GetNext(meta, signature, out type);
        }

        public void Compress()
        {
            lock (this)
            {
                foreach (var paths in new[] { data, meta })
                {
                    foreach (Signature single in paths.Where(pair => pair.Value.Count == 1).Select(pair => pair.Key).ToList())
                    {
                        paths.Remove(single);
                    }
                }
            }
        }

        /// <summary>
        /// True when no path was left to hand out.
        /// </summary>
        public bool Clean()
        {
            lock (this)
            {
                bool clean = data.Count == 0 && meta.Count == 0;
                data.Clear();
                meta.Clear();
                return clean;
            }
        }

        private bool Add(IDictionary<Signature, Queue<KeyValuePair<string, EntryType>>> paths, Signature signature, string path, EntryType type)
        {
            lock (this)
            {
                Queue<KeyValuePair<string, EntryType>> queue;
                if (!paths.TryGetValue(signature, out queue))
                {
                    paths[signature] = queue = new Queue<KeyValuePair<string, EntryType>>();
                }
                queue.Enqueue(new KeyValuePair<string, EntryType>(path, type));
                return queue.Count == 1;
            }
        }

        private string GetNext(IDictionary<Signature, Queue<KeyValuePair<string, EntryType>>> paths, Signature signature, out EntryType type)
        {
            lock (this)
            {
                Queue<KeyValuePair<string, EntryType>> queue;
                type = EntryType.File;
                if (!paths.TryGetValue(signature, out queue))
                {
                    return null;
                }
                KeyValuePair<string, EntryType> next = queue.Dequeue();
                if (queue.Count == 0)
                {
                    paths.Remove(signature);
                }
                type = next.Value;
                return next.Key;
            }
        }
    }
}
