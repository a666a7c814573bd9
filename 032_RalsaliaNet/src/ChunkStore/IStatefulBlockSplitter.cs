/*
 * Fed bytes step by step through SupplyBlock, either whole arrays or an offset/length slice, with
 * BlockInfo results pulled out by GetNextBlock.
 */
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.ChunkStore
{
    public interface IStatefulBlockSplitter
    {
        void SupplyBlock(byte[] block);

        void SupplyBlock(byte[] block, int offset, int length);

        BlockInfo GetNextBlock(bool force);
    }
}
