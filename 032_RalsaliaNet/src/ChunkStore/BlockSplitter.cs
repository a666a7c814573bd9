using System.Collections.Generic;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.ChunkStore
{
    /// <summary>
    /// Splits data into fixed-size blocks and yields each block's signature; the last block may be
    /// shorter. Empty data has no blocks.
    /// </summary>
    public class BlockSplitter : IBlockSplitter
    {
        private readonly int blockSize;

        public BlockSplitter(int blockSize, INetEnvironment netEnvironment)
        {
            this.blockSize = blockSize;
        }

        public IEnumerable<BlockInfo> EnumerateHashes(byte[] data)
        {
            return EnumerateHashes(new MemoryBasedStream(data));
        }

        /// <summary>
        /// The stream is read lazily and closed once the enumeration has run to the end.
        /// </summary>
        public IEnumerable<BlockInfo> EnumerateHashes(IFileStream inputStream)
        {
            var splitter = new StatefulBlockSplitter(blockSize);
            var buffer = new byte[blockSize];
            int read;
            while ((read = inputStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                splitter.SupplyBlock(buffer, 0, read);
                BlockInfo block;
                while ((block = splitter.GetNextBlock(false)) != null)
                {
                    yield return block;
                }
            }
            BlockInfo last = splitter.GetNextBlock(true);
            if (last != null)
            {
                yield return last;
            }
            inputStream.Close();
        }
    }
}
