using Ralsalia.Common.Logger;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.ChunkStore
{
	/// <summary>
	///   Queries a cache service for chunk information.
	/// </summary>
	public class CacheBasedChunkStore : IChunkStore
	{
		private static readonly ILogger logger = LogFactory.GetLogger(typeof(CacheBasedChunkStore));

		private readonly IChunkStoreCache cache;

		/// <summary>
		/// Initializes a new instance of the <see cref="CacheBasedChunkStore"/> class.
		/// </summary>
		/// <param name="cache">The cache.</param>
		public CacheBasedChunkStore(IChunkStoreCache cache)
		{
			this.cache = cache;
		}

		#region IChunkStore Members

		/// <summary>
		///   Searches of a Signature request
		/// </summary>
		/// <param name="signature"> The block signature.</param>
		/// <param name="offsetInTarget"> The offset in target.</param>
		/// <param name="lengthInTarget"> The length in target.</param>
		/// <returns> The chunk information.</returns>
		public ChunkInfo FindBlock(Signature signature, long offsetInTarget, int lengthInTarget)
		{
			if (false == cache.ContainsBlock(signature))
			{
				return null;
			}

			return new ChunkInfo(signature, 0L, lengthInTarget, true);
		}

		/// <summary>
		///   Tries to get the block data.
		/// </summary>
		/// <param name="chunkInfo"> The chunk information.</param>
		/// <returns> The chunk data.</returns>
		public ChunkData TryGetBlockData(ChunkInfo chunkInfo)
		{
			// A null from the cache is passed through as ChunkData(null); only data of the wrong
			// length is turned into EmptyChunkData.
			byte[] data = this.cache.GetBlockData(chunkInfo.Hash);

			if (null != data && data.Length != chunkInfo.Length)
			{
				logger.ErrorFormat("Incorrect block size on extract for signature {0} - expected: {1}, actual: {2}", chunkInfo.Hash, chunkInfo.Length, data.Length);

				return ChunkData.EmptyChunkData;
			}

			return new ChunkData(data);
		}

		/// <summary>
		///   Tears down the store APIs.
		/// </summary>
		public void TearDown()
		{
		}

		#endregion
	}
}
