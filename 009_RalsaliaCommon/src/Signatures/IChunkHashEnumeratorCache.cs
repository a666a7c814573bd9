/*
 * Declares a cache that lists ChunkInfo entries for a file, either from an opener, a path and a
 * Signature, or straight from an open stream.
 */
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.FileSystem;
using System.Collections.Generic;

namespace Ralsalia.Common.Signatures
{
    public interface IChunkHashEnumeratorCache
    {
        IEnumerable<ChunkInfo> EnumerateChunkHashes(IFileOpener fileOpener, string path, Signature signature);
        IEnumerable<ChunkInfo> EnumerateChunkHashes(IFileStream stream);
    }
}
