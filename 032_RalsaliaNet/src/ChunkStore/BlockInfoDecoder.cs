using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.ChunkStore
{
    /// <summary>
    /// Reads block infos, as BlockInfoEncoder writes them, from data supplied in blocks of any
    /// size.
    /// </summary>
    public class BlockInfoDecoder : AbstractChunkDecoder
    {
        public BlockInfoDecoder()
            : base(new byte[0])
        {
        }

        /// <summary>
        /// The next block info, or null while less than a whole one has been supplied.
        /// </summary>
        public BlockInfo GetNextBlockInfo()
        {
            byte[] hash = TryGetNextData(BlockInfoEncoder.BlockInfoLength);
            return hash == null ? null : new BlockInfo(new Signature(hash));
        }
    }
}
