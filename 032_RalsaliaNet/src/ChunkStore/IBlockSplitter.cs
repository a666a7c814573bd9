/*
 * Splits data into a sequence of BlockInfo items, taken either from an in-memory byte array or
 * from an IFileStream.
 */
using System.Collections.Generic;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Net.ChunkStore
{
    public interface IBlockSplitter
    {
        IEnumerable<BlockInfo> EnumerateHashes(byte[] data);

        IEnumerable<BlockInfo> EnumerateHashes(IFileStream inputStream);
    }
}
