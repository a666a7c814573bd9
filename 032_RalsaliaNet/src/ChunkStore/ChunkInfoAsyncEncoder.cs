using Ralsalia.Common.DataStructures;
using Ralsalia.Common.ChunkStore;

namespace Ralsalia.Net.ChunkStore
{
	/// <summary>
	/// Encodes chunk infos as they arrive on an async queue; it never carries chunk data.
	/// </summary>
	public class ChunkInfoAsyncEncoder : IChunkInfoEncoder
	{
		private readonly AsyncQueue<ChunkInfo> chunkQueue;

		public ChunkInfoAsyncEncoder(AsyncQueue<ChunkInfo> chunkQueue)
		{
			this.chunkQueue = chunkQueue;
		}

		/// <summary>
		/// Gets the encoded data.
		/// </summary>
		/// <param name="callback">The callback.</param>
		/// <param name="buffer">The buffer.</param>
		/// <param name="hasData">if set to <c>true</c> [has data].</param>
		public AsyncStatus GetNextEncodedHeader(AsyncChunkEncoderResult callback, out byte[] buffer, out bool hasData)
		{
			buffer = null;
			hasData = false;

			ChunkInfo chunkInfo;
			var status = this.chunkQueue.Dequeue(chunk => OnNextChunk(chunk, callback), out chunkInfo);

			// Completed with a null item means the queue has ended, and the null buffer passes
			// that on.
			if (status == AsyncStatus.Completed && null != chunkInfo)
			{
				buffer = ChunkInfoEncoder.EncodeChunk(chunkInfo);
			}

			return status;
		}

		/// <summary>
		/// Gets the encoded data.
		/// </summary>
		/// <param name="callback">The callback.</param>
		public void GetNextEncodedData(AsyncDataExtract callback)
		{
			throw new System.NotSupportedException("Operation is not supported for ChunkInfoAsyncEncoder");
		}

		/// <summary>
		/// Runs when a dequeue completes later; a null chunk becomes a null buffer, which the
		/// caller treats as end of stream.
		/// </summary>
		private static void OnNextChunk(ChunkInfo chunkInfo, AsyncChunkEncoderResult callback)
		{
			if (null != chunkInfo)
			{
				var data = ChunkInfoEncoder.EncodeChunk(chunkInfo);
				callback(data, false);
			}
			else
			{
				callback(null, false);
			}
		}
	}
}
