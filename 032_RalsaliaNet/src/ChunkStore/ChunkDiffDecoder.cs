using System.IO;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.Logger;

namespace Ralsalia.Net.ChunkStore
{
    /// <summary>
    /// Reads the chunks of an encoded diff as ChunkDiffEncoder writes it: each chunk info, followed
    /// by the chunk's data when it is a miss. A hit carries no data; its bytes come from the chunk
    /// store, and a hit the store holds no bytes for is already in place and yields nothing. The
    /// zero chunk ends the diff.
    /// </summary>
    public class ChunkDiffDecoder : AbstractChunkDecoder
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ChunkDiffDecoder));

        private readonly IChunkStore chunkStore;
        private ChunkInfo pendingMiss;

        public ChunkDiffDecoder(IChunkStore chunkStore)
            : base(new byte[0])
        {
            this.chunkStore = chunkStore;
        }

        /// <summary>
        /// True once the zero chunk has been read.
        /// </summary>
        protected bool EndReached { get; private set; }

        /// <summary>
        /// The next whole chunk, or null when the supplied data holds no more of them.
        /// </summary>
        public virtual Chunk GetNextChunk()
        {
            while (!EndReached)
            {
                if (pendingMiss != null)
                {
                    byte[] data = TryGetNextData(pendingMiss.Length);
                    if (data == null)
                    {
                        return null;
                    }
                    var miss = new Chunk(pendingMiss, data);
                    pendingMiss = null;
                    return miss;
                }

                ChunkInfo info = TryGetNextChunkInfo();
                if (info == null)
                {
                    return null;
                }
                if (info.Equals(ChunkInfo.ZeroChunkInfo))
                {
                    EndReached = true;
                    return null;
                }
                if (!info.IsHit)
                {
                    pendingMiss = info;
                    continue;
                }

                ChunkData hit = chunkStore.TryGetBlockData(info);
                if (hit.Data != null)
                {
                    return new Chunk(info, hit.Data);
                }
                if (!hit.Found)
                {
                    logger.WarnFormat("Hit chunk {0} is not in the chunk store; it is left as it is", info);
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the bytes of a chunk the diff does not carry.
        /// </summary>
        protected byte[] GetStoredData(ChunkInfo info)
        {
            ChunkData stored = chunkStore.TryGetBlockData(info);
            if (!stored.Found)
            {
                throw new InvalidDataException(string.Format("Chunk {0} is neither in the diff nor in the chunk store", info));
            }
            return stored.Data ?? new byte[0];
        }
    }
}
