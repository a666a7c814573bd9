/*
 * Reads chunk and block hash lists through a per-file cache kept in a read-write stream
 * depository, on top of the stateless enumerator's behaviour. Each enumerate call builds a cache
 * path from the opener's Id, the file path and a suffix. It wraps the opener, the depository and
 * that path in a private file-access object and hands it to the matching signature-cache
 * enumerator. That enumerator then opens the cache, opens the data file or creates a new cache
 * through that object.
 */
#region

using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.Signatures;

#endregion

namespace Ralsalia.Net
{
    public class AgentHashEnumerator : StatelessHashEnumerator
    {
        private readonly IReadWriteStreamDepository cacheStorage;

        public AgentHashEnumerator(IReadWriteStreamDepository cacheStorage, INetEnvironment netEnvironment)
            : base(netEnvironment)
        {
            this.cacheStorage = cacheStorage;
        }

        public override IEnumerable<ChunkInfo> EnumerateChunkHashes(IFileOpener fileOpener, string path,
            Signature signature)
        {
            // The ".chunks" suffix keeps the chunk cache apart from the ".blocks" cache that
            // EnumerateBlockHashes derives for the same opener Id and path.
            string cachePath = FileInfoCacheUtils.GetStoragePath(fileOpener.Id, path, ".chunks");
            var fileAccess = new AgentHashEnumeratorFileAccess(fileOpener, cacheStorage, cachePath);
            return SignatureCacheChunkHashEnumerator.EnumerateHashes(fileAccess, path, NetEnvironment);
        }

        public override IEnumerable<BlockInfo> EnumerateBlockHashes(IFileOpener fileOpener, string path)
        {
            string cachePath = FileInfoCacheUtils.GetStoragePath(fileOpener.Id, path, ".blocks");
            var fileAccess = new AgentHashEnumeratorFileAccess(fileOpener, cacheStorage, cachePath);
            return SignatureCacheBlockHashEnumerator.EnumerateHashes(fileAccess, path, NetEnvironment);
        }

        /// <summary>
        /// Binds exactly one cache path per instance, so OpenCacheStream and CreateCacheStream
        /// always refer to the same cache file while data reads may target any path.
        /// </summary>
        private class AgentHashEnumeratorFileAccess : IHashEnumeratorFileAccess
        {
            private readonly IFileOpener dataStorage;
            private readonly IReadWriteStreamDepository cacheStorage;
            private readonly string cacheStoragePath;

            public AgentHashEnumeratorFileAccess(IFileOpener dataStorage, IReadWriteStreamDepository cacheStorage, string cacheStoragePath)
            {
                this.dataStorage = dataStorage;
                this.cacheStorage = cacheStorage;
                this.cacheStoragePath = cacheStoragePath;
            }

            public FileSystemId FileSystemId
            {
                get { return dataStorage.Id; }
            }

            public IFileStream OpenCacheStream()
            {
                // Opening goes through the read-only depository view of the same store that
                // CreateCacheStream writes to.
                return ((IReadOnlyStreamDepository)cacheStorage).OpenFile(cacheStoragePath);
            }

            public IFileStream OpenDataStream(string path)
            {
                // Data files are opened as plain data with no signature in the properties.
                return dataStorage.OpenFileRead(new FileProperties {path = path, type = FileType.PlainData});
            }

            public IFileStream CreateCacheStream()
            {
                return cacheStorage.CreateFile(cacheStoragePath);
            }
        }
    }
}
