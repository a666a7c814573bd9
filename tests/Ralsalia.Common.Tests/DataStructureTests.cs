using System.IO;
using System.Linq;
using System.Text;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Stat;
using Xunit;

namespace Ralsalia.Common.Tests
{
    public class DataStructureTests
    {
        private struct Entry : ICompactHashEntry
        {
            public Entry(Signature signature, int value)
                : this()
            {
                Hash = new InPlaceSig(signature);
                Value = value;
            }

            public InPlaceSig Hash { get; private set; }

            public int Value { get; private set; }

            public bool IsEmpty
            {
                get { return Hash.IsEmpty; }
            }
        }

        /// <summary>
        /// Signatures with one High hash alike, so they all probe the same cluster.
        /// </summary>
        private static Signature Colliding(int n)
        {
            return new Signature(0x100000000L, n);
        }

        [Fact]
        public void RemovingFromACollisionClusterKeepsTheRestReachable()
        {
            var set = new CompactHashSet<Entry>(20);
            for (int i = 1; i <= 4; i++)
            {
                set.Add(new Entry(Colliding(i), i));
            }

            set.RemoveKey(Colliding(1));

            Assert.False(set.ContainsKey(Colliding(1)));
            Entry entry;
            Assert.True(set.TryGetValue(Colliding(4), out entry));
            Assert.Equal(4, entry.Value);
            Assert.Equal(3, set.Count);
        }

        [Fact]
        public void GrowingKeepsEveryEntry()
        {
            var set = new CompactHashSet<Entry>();
            for (int i = 1; i <= 100; i++)
            {
                set.Add(new Entry(new Signature((long)i << 32, i), i));
            }

            Assert.Equal(100, set.Count);
            Assert.True(Enumerable.Range(1, 100).All(i => set.ContainsKey(new Signature((long)i << 32, i))));
        }

        [Fact]
        public void AddingAKeyAgainReplacesItsEntry()
        {
            var set = new CompactHashSet<Entry>();
            set.Add(new Entry(Colliding(1), 1));

            set.Add(new Entry(Colliding(1), 2));

            Entry entry;
            set.TryGetValue(Colliding(1), out entry);
            Assert.Equal(2, entry.Value);
            Assert.Equal(1, set.Count);
        }

        [Fact]
        public void LruCacheEvictsTheLeastRecentlyUsedEntriesPastItsSize()
        {
            var cache = new SimpleLruCache<int, string>(10, CounterNames.MetaDataInMemoryCacheSize);
            cache.Add(1, "one", 4);
            cache.Add(2, "two", 4);
            cache.Get(1);

            cache.Add(3, "three", 4);

            Assert.Null(cache.Get(2));
            Assert.Equal("one", cache.Get(1));
            Assert.Equal(8u, cache.PoolSize);
        }

        [Fact]
        public void LruCacheCountsAReplacedEntryWithItsNewSize()
        {
            var cache = new SimpleLruCache<int, string>(10, CounterNames.MetaDataInMemoryCacheSize);
            cache.Add(1, "one", 4);
            cache.Add(2, "two", 4);

            Assert.False(cache.Add(1, "uno", 8));

            Assert.Null(cache.Get(2));
            Assert.Equal("uno", cache.Get(1));
            Assert.Equal(8u, cache.PoolSize);
        }

        [Fact]
        public void SerializedLruCacheKeepsItsEvictionOrder()
        {
            var cache = new SerializableLruCache<int, string>(10, CounterNames.MetaDataInMemoryCacheSize);
            cache.Add(1, "one", 4);
            cache.Add(2, "two", 4);
            cache.Get(1);
            string path = Path.GetTempFileName();
            try
            {
                using (var stream = new ManagedFileStream(path, new FileStream(path, FileMode.Create)))
                {
                    cache.Serlialize(stream, id => new[] { (byte)id }, Encoding.UTF8.GetBytes);
                }

                SerializableLruCache<int, string> read;
                using (var stream = new ManagedFileStream(path, new FileStream(path, FileMode.Open)))
                {
                    read = SerializableLruCache<int, string>.Deserlialize(10, CounterNames.MetaDataInMemoryCacheSize, stream,
                        (bytes, length) => bytes[0], (bytes, length) => Encoding.UTF8.GetString(bytes, 0, length));
                }
                read.Add(3, "three", 4);

                Assert.Null(read.Get(2));
                Assert.Equal("one", read.Get(1));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
