using System;
using System.IO;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.ChunkStore
{
    /// <summary>
    /// Reads chunk infos, as ChunkInfoEncoder writes them, from encoded data supplied in blocks of
    /// any size: a block may end inside a chunk info, whose rest comes with the next block.
    /// </summary>
    public abstract class AbstractChunkDecoder
    {
        private byte[] pending;
        private int pendingOffset;
        private int pendingCount;

        protected AbstractChunkDecoder(byte[] encodedStream)
        {
            pending = new byte[0];
            SupplyBlock(encodedStream);
        }

        public void SupplyBlock(byte[] block)
        {
            SupplyBlock(block, 0, block.Length);
        }

        public void SupplyBlock(byte[] block, int offset, int count)
        {
            if (pendingOffset + pendingCount + count > pending.Length)
            {
                var grown = new byte[Math.Max(pending.Length * 2, pendingCount + count)];
                Array.Copy(pending, pendingOffset, grown, 0, pendingCount);
                pending = grown;
                pendingOffset = 0;
            }
            Array.Copy(block, offset, pending, pendingOffset + pendingCount, count);
            pendingCount += count;
        }

        /// <summary>
        /// Decodes one chunk info written by ChunkInfoEncoder.EncodeChunk.
        /// </summary>
        public static ChunkInfo DecodeChunk(byte[] data)
        {
            return DecodeChunk(data, 0);
        }

        /// <summary>
        /// The next chunk info, or null while less than a whole one has been supplied.
        /// </summary>
        protected ChunkInfo TryGetNextChunkInfo()
        {
            if (pendingCount < ChunkInfoEncoder.ChunkInfoLength)
            {
                return null;
            }
            ChunkInfo info = DecodeChunk(pending, pendingOffset);
            Consume(ChunkInfoEncoder.ChunkInfoLength);
            return info;
        }

        /// <summary>
        /// The next count bytes, or null while fewer have been supplied.
        /// </summary>
        protected byte[] TryGetNextData(int count)
        {
            if (pendingCount < count)
            {
                return null;
            }
            var data = new byte[count];
            Array.Copy(pending, pendingOffset, data, 0, count);
            Consume(count);
            return data;
        }

        private void Consume(int count)
        {
            pendingOffset += count;
            pendingCount -= count;
            if (pendingCount == 0)
            {
                pendingOffset = 0;
            }
        }

        private static ChunkInfo DecodeChunk(byte[] data, int offset)
        {
            using (var reader = new BinaryReader(new MemoryStream(data, offset, ChunkInfoEncoder.ChunkInfoLength)))
            {
                var hash = new Signature(reader.ReadBytes(Signature.Length));
                long chunkOffset = reader.ReadInt64();
                int length = reader.ReadInt32();
                bool isHit = reader.ReadBoolean();
                return new ChunkInfo(hash, chunkOffset, length, isHit);
            }
        }
    }
}
