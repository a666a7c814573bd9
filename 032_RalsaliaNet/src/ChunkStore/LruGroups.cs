namespace Ralsalia.Net.ChunkStore
{
    /// <summary>
    /// The rank of each chunk cache group: its hit count and the bytes it holds. Eviction picks the
    /// group with data that has the fewest hits.
    /// </summary>
    public class LruGroups
    {
        private readonly int[] hits;
        private readonly long[] sizes;
        private long cacheSize;

        public LruGroups(int groupBits, long cacheSize)
        {
            hits = new int[1 << groupBits];
            sizes = new long[1 << groupBits];
            this.cacheSize = cacheSize;
        }

        /// <summary>
        /// The size limit of the whole cache, in bytes.
        /// </summary>
        public long CacheSize
        {
            get { return cacheSize; }
        }

        public void UpdateCacheSize(long newCacheSize)
        {
            cacheSize = newCacheSize;
        }

        public void Hit(int groupId)
        {
            lock (this)
            {
                if (hits[groupId] < int.MaxValue)
                {
                    hits[groupId]++;
                }
            }
        }

        public void SetHits(int groupId, int hitCount)
        {
            lock (this)
            {
                hits[groupId] = hitCount;
            }
        }

        public int GetHits(int groupId)
        {
            lock (this)
            {
                return hits[groupId];
            }
        }

        /// <summary>
        /// Adds the change to the group's size; a loaded container reports all its bytes.
        /// </summary>
        public void SizeChanged(int groupId, long delta)
        {
            lock (this)
            {
                sizes[groupId] += delta;
            }
        }

        public void ResetSize(int groupId)
        {
            lock (this)
            {
                sizes[groupId] = 0;
            }
        }

        public void RemoveGroup(int groupId)
        {
            lock (this)
            {
                sizes[groupId] = 0;
                hits[groupId] = 0;
            }
        }

        /// <summary>
        /// The least hit group that holds data, or -1 when no group does. The group keeps its place
        /// until RemoveGroup is called for it.
        /// </summary>
        public int Evict()
        {
            lock (this)
            {
                int least = -1;
                for (int i = 0; i < sizes.Length; i++)
                {
                    if (sizes[i] > 0 && (least == -1 || hits[i] < hits[least]))
                    {
                        least = i;
                    }
                }
                return least;
            }
        }
    }
}
