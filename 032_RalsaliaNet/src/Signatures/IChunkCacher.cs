/*
 * Accepts chunks with a wasWritten flag and offers calls to prepare the next phase, validate and
 * tear down.
 */
using Ralsalia.Common.ChunkStore;

namespace Ralsalia.Net.Signatures
{
    public interface IChunkCacher
    {
        void AddChunk(ChunkInfo chunk, bool wasWritten);

        void PrepareForNextPhase();

        void Validate();

        void TearDown();
    }
}
