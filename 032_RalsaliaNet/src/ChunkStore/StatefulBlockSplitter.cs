using System;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.ChunkStore
{
    /// <summary>
    /// Cuts data that arrives in pieces into fixed-size blocks. A block is ready once blockSize
    /// bytes have come; force also hands out the shorter block left at the end of the input.
    /// </summary>
    public class StatefulBlockSplitter : IStatefulBlockSplitter
    {
        private readonly int blockSize;
        private readonly byte[] blockBuffer;
        private int filled;
        private byte[] pending = new byte[0];
        private int pendingOffset;

        public StatefulBlockSplitter(int blockSize)
        {
            this.blockSize = blockSize;
            blockBuffer = new byte[blockSize];
        }

        public void SupplyBlock(byte[] block)
        {
            SupplyBlock(block, 0, block.Length);
        }

        public void SupplyBlock(byte[] block, int offset, int length)
        {
            int left = pending.Length - pendingOffset;
            var joined = new byte[left + length];
            Array.Copy(pending, pendingOffset, joined, 0, left);
            Array.Copy(block, offset, joined, left, length);
            pending = joined;
            pendingOffset = 0;
        }

        public BlockInfo GetNextBlock(bool force)
        {
            int take = Math.Min(blockSize - filled, pending.Length - pendingOffset);
            Array.Copy(pending, pendingOffset, blockBuffer, filled, take);
            filled += take;
            pendingOffset += take;

            if (filled < blockSize && (!force || filled == 0))
            {
                return null;
            }

            BlockInfo block;
            using (var calc = new SignatureCalc())
            {
                block = new BlockInfo(calc.CalculateSignature(blockBuffer, 0, filled));
            }
            filled = 0;
            return block;
        }
    }
}
