/*
 * Finds a chunk by its signature plus its offset and length in the target, returns that chunk's
 * ChunkData, and is released through TearDown.
 */
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Net.ChunkStore
{
    public interface IChunkStore
    {
        ChunkInfo FindBlock(Signature signature, long offsetInTarget, int lengthInTarget);

        ChunkData TryGetBlockData(ChunkInfo chunkInfo);

        void TearDown();
    }
}
