using System.Collections.Generic;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.ChunkStore
{
    /// <summary>
    /// For hosts that keep no fixed-block signatures: no data has any blocks.
    /// </summary>
    public class DummyBlockSplitter : IBlockSplitter
    {
        public IEnumerable<BlockInfo> EnumerateHashes(byte[] data)
        {
            yield break;
        }

        public IEnumerable<BlockInfo> EnumerateHashes(IFileStream inputStream)
        {
            yield break;
        }
    }

    /// <summary>
    /// For hosts that keep no fixed-block signatures: supplied data never yields a block.
    /// </summary>
    public class DummyStatefulBlockSplitter : IStatefulBlockSplitter
    {
        public void SupplyBlock(byte[] block)
        {
        }

        public void SupplyBlock(byte[] block, int offset, int length)
        {
        }

        public BlockInfo GetNextBlock(bool force)
        {
            return null;
        }
    }
}
