/*
 * Labels each incoming chunk as a hit or a miss, depending on whether the chunk store finds its
 * hash.
 */
using Ralsalia.Common;
using Ralsalia.Common.ChunkStore;

namespace Ralsalia.Net.ChunkStore
{
	public class StatefulChunkDiff : IStatefulChunkDiff
	{
		private readonly IChunkStore chunkStore;

		public StatefulChunkDiff(IChunkStore chunkStore)
		{
			this.chunkStore = chunkStore;
		}

		#region Implementation of IStatefulChunkDiff

		public ChunkInfo NextDiffChunk(ChunkInfo chunk)
		{
			var cached = chunkStore.FindBlock(chunk.Hash, chunk.Offset, chunk.Length);
			// On a hit the store's info is copied, so its offset and length replace the input's.
			var result = cached != null ? new ChunkInfo(cached) : new ChunkInfo(chunk);
			result.IsHit = cached != null;
			return result;
		}

		#endregion
	}
}
