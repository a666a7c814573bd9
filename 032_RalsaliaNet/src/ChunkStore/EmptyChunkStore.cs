/*
 * A chunk store that holds nothing: every lookup misses, data requests return the shared empty
 * result, and teardown has no work to do.
 */
using Ralsalia.Common;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.ChunkStore
{
	public class EmptyChunkStore : IChunkStore
	{
		#region Implementation of IChunkStore

		public ChunkInfo FindBlock(Signature signature, long offsetInTarget, int lengthInTarget)
		{
			return null;
		}

		public ChunkData TryGetBlockData(ChunkInfo chunkInfo)
		{
			return ChunkData.EmptyChunkData;
		}

		public void TearDown()
		{
		}

		#endregion
	}
}
