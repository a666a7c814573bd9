/*
 * Step-by-step form of IChunkSplitter: bytes are supplied whole or as a slice, and GetNextChunk
 * returns ChunkInfo results.
 */
using Ralsalia.Common.Signatures;
using Ralsalia.Common.ChunkStore;

namespace Ralsalia.Net.ChunkStore
{
    public interface IStatefulChunkSplitter
    {
        void SupplyBlock(byte[] block);

        void SupplyBlock(byte[] block, int offset, int length);

        ChunkInfo GetNextChunk(bool force);
    }
}
