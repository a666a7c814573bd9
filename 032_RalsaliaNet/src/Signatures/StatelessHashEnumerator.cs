/*
 * Computes chunk and block hashes straight from file content each time, with no cache, using
 * splitters taken from the net environment so its overrides decide the splitting. The opener-based
 * methods are iterators: the file opens only when enumeration starts and closes when it ends or
 * the enumerator is disposed. The stream overload leaves opening and closing the stream to its
 * caller.
 */
#region

using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.ChunkStore;

#endregion

namespace Ralsalia.Net.Signatures
{
    public class StatelessHashEnumerator : IChunkHashEnumeratorCache, IBlockHashEnumeratorCache
    {
        private readonly INetEnvironment netEnvironment;

        public StatelessHashEnumerator(INetEnvironment netEnvironment)
        {
            this.netEnvironment = netEnvironment;
        }

        protected INetEnvironment NetEnvironment
        {
            get { return netEnvironment; }
        }

        public virtual IEnumerable<ChunkInfo> EnumerateChunkHashes(IFileOpener fileOpener, string path,
            Signature signature)
        {
            // The given signature goes into the open properties alongside the path; the stream
            // stays open across every yield until the loop ends or the caller stops.
            using (var stream = fileOpener.OpenFileRead(new FileProperties {path = path, signature = signature, type = FileType.PlainData}))
            {
                IChunkSplitter chunkSplitter = netEnvironment.CreateChunkSplitter();
                foreach (ChunkInfo chunkInfo in chunkSplitter.EnumerateHashes(stream))
                {
                    yield return chunkInfo;
                }
            }
        }

        public IEnumerable<ChunkInfo> EnumerateChunkHashes(IFileStream stream)
        {
            IChunkSplitter splitter = netEnvironment.CreateChunkSplitter();
            // Not an iterator: the splitter is created at call time and its sequence is returned
            // as it is.
            return splitter.EnumerateHashes(stream);
        }

        public virtual IEnumerable<BlockInfo> EnumerateBlockHashes(IFileOpener fileOpener, string path)
        {
            // Block hashing opens the file without a signature, unlike chunk hashing.
            using (var stream = fileOpener.OpenFileRead(new FileProperties {path = path, type = FileType.PlainData}))
            {
                IBlockSplitter splitter = netEnvironment.CreateBlockSplitter();
                foreach (BlockInfo blockInfo in splitter.EnumerateHashes(stream))
                {
                    yield return blockInfo;
                }
            }
        }
    }
}
