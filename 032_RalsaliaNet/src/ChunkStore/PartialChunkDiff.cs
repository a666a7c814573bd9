/*
 * Returns a fresh copy of each chunk the store cannot find and null for chunks the store has.
 * Unlike the other diffs it writes no data and does not set IsHit.
 */
using Ralsalia.Common.ChunkStore;

namespace Ralsalia.Net.ChunkStore
{
    public class PartialChunkDiff : IStatefulChunkDiff
    {
        private readonly IChunkStore chunkStore;

        public PartialChunkDiff(IChunkStore chunkStore)
        {
            this.chunkStore = chunkStore;
        }

        public ChunkInfo NextDiffChunk(ChunkInfo chunk)
        {
            var cached = chunkStore.FindBlock(chunk.Hash, chunk.Offset, chunk.Length);
            // no match
            if (cached == null)
            {
                return new ChunkInfo(chunk);
            }

            return null;
        }
    }
}
