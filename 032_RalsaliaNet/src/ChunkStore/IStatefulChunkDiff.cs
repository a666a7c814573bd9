/*
 * Takes one ChunkInfo per call and returns a ChunkInfo for the diff.
 */
using Ralsalia.Common.ChunkStore;

namespace Ralsalia.Net.ChunkStore
{
    public interface IStatefulChunkDiff
    {
        ChunkInfo NextDiffChunk(ChunkInfo chunk);
    }
}
