/*
 * Implements IChunkCacher with every method empty, so calls to it write nothing.
 */
using Ralsalia.Common.ChunkStore;

namespace Ralsalia.Net.Signatures
{
	public class NullChunkCacher : IChunkCacher
	{
		public void AddChunk(ChunkInfo chunk, bool wasWritten)
		{}

		public void PrepareForNextPhase()
		{}

		public void Validate()
		{}

		public void TearDown()
		{}
	}
}
