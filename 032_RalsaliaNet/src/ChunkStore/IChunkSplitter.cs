/*
 * Takes the same two inputs as IBlockSplitter, a byte array or an IFileStream, but yields
 * ChunkInfo items instead of BlockInfo.
 */
using System.Collections.Generic;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Net.ChunkStore
{
    public interface IChunkSplitter
    {
        IEnumerable<ChunkInfo> EnumerateHashes(byte[] data);

        IEnumerable<ChunkInfo> EnumerateHashes(IFileStream inputStream);
    }
}
