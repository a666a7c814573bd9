using System;
using Ralsalia.Common.DataStructures;

namespace Ralsalia.Net.ChunkStore
{
    /// <summary>
    /// Keeps the open container of each group, one slot per group id; removing or tearing down
    /// disposes the containers.
    /// </summary>
    public class ChunkStoreCacheResourcePool<T> : IChunkStoreCacheResourcePool<T> where T : class, IDisposable
    {
        private readonly T[] entries;

        public ChunkStoreCacheResourcePool(int groupBits)
        {
            entries = new T[1 << groupBits];
        }

        public bool HasEntry(int groupId)
        {
            lock (entries)
            {
                return entries[groupId] != null;
            }
        }

        public T GetEntry(int groupId)
        {
            lock (entries)
            {
                return entries[groupId];
            }
        }

        /// <summary>
        /// A container already pooled for the group is disposed when replaced.
        /// </summary>
        public void AddEntry(int groupId, T entry)
        {
            T previous;
            lock (entries)
            {
                previous = entries[groupId];
                entries[groupId] = entry;
            }
            if (previous != null && !ReferenceEquals(previous, entry))
            {
                previous.Dispose();
            }
        }

        public void DisposeEntry(int groupId)
        {
            T entry;
            lock (entries)
            {
                entry = entries[groupId];
                entries[groupId] = null;
            }
            if (entry != null)
            {
                entry.Dispose();
            }
        }

        public void TearDown()
        {
            for (int i = 0; i < entries.Length; i++)
            {
                DisposeEntry(i);
            }
        }
    }
}
