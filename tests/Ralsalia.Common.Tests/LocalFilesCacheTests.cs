using System.Collections.Generic;
using System.IO;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Xunit;

namespace Ralsalia.Common.Tests
{
    public class LocalFilesCacheTests
    {
        private sealed class Store : ILocalStore
        {
            public readonly List<LocalStoreEntry> Entries = new List<LocalStoreEntry>();
            public readonly List<string> Opened = new List<string>();

            public IFileStream GetFileStream(string path)
            {
                Opened.Add(path);
                return null;
            }

            public MetaData GetMetaData(string path) { return null; }

            public IEnumerable<LocalStoreEntry> EnumerateEntries() { return Entries; }

            public FileSystemId Id { get { return FileSystemId.Undefined; } }
        }

        [Fact]
        public void IndexLeavesOutEncryptedFilesAndOpensTheFirstPathOfASignature()
        {
            var store = new Store();
            store.Entries.Add(new LocalStoreEntry(@"C:\first.txt", ManifestTests.Sig(1), default(Signature), FileAttributes.Normal));
            store.Entries.Add(new LocalStoreEntry(@"C:\second.txt", ManifestTests.Sig(1), default(Signature), FileAttributes.Normal));
            store.Entries.Add(new LocalStoreEntry(@"C:\secret.txt", ManifestTests.Sig(2), default(Signature), FileAttributes.Encrypted));
            var cache = new ReceptiveLocalFilesCache(null);

            Assert.True(cache.InitiateIndexOnCache(store));
            cache.OpenFileRead(ManifestTests.Sig(1));

            Assert.Equal(new[] { @"C:\first.txt" }, store.Opened);
            Assert.False(cache.IsInCache(ManifestTests.Sig(2)));
        }

        [Fact]
        public void RebuildRequestEmptiesTheCacheUntilItIsIndexedAgain()
        {
            var store = new Store();
            store.Entries.Add(new LocalStoreEntry(@"C:\first.txt", ManifestTests.Sig(1), default(Signature), FileAttributes.Normal));
            var cache = new ReceptiveLocalFilesCache(null);
            cache.InitiateIndexOnCache(store);
            bool rebuildCalled = false;
            cache.RebuildCacheCall += (sender, args) => rebuildCalled = true;

            cache.RequestCacheRebuild(false);

            Assert.True(rebuildCalled);
            Assert.False(cache.CacheReady);
            Assert.False(cache.IsInCache(ManifestTests.Sig(1)));
        }
    }
}
