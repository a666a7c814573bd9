using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.ChunkStore
{
	/// <summary>
	///   Chunk diff encoded provides encoding capabilities for all chunks (HITs and MISSes), including non-encoded data for the chunk (HIT or MISS).
	/// </summary>
	public class ChunkDiffEncoder : ChunkInfoEncoder
	{
		private static readonly ILogger logger = LogFactory.GetLogger(typeof(ChunkDiffEncoder));
		protected readonly IFileStream dstStream;
		private ChunkInfo pendingChunk;
		private long totalCount;
		private long missCount;

		/// <summary>
		///   Initializes a new instance of the ChunkDiffEncoder class.
		/// </summary>
		/// <param name="diffCursor"> The diff cursor.</param>
		/// <param name="dstStream"> The destination stream.</param>
		/// <param name="endWithZeroChunk"> Whether to end with a zero chunk.</param>
		public ChunkDiffEncoder(IEnumerator<ChunkInfo> diffCursor, IFileStream dstStream, bool endWithZeroChunk)
			: base(diffCursor, endWithZeroChunk)
		{
			this.dstStream = dstStream;
		}

		/// <summary>
		/// Gets the encoded data.
		/// </summary>
		/// <param name="callback">The callback.</param>
		/// <param name="buffer">The buffer.</param>
		/// <param name="hasData">if set to <c>true</c> [has data].</param>
		public override AsyncStatus GetNextEncodedHeader(AsyncChunkEncoderResult callback, out byte[] buffer, out bool hasData)
		{
			if (!cursor.MoveNext())
			{
				logger.TraceFormat(
					"End of encoded diff, total chunks: {0}, miss chunks: {1} ({2}%)", totalCount, missCount,
					MathUtils.GetPercentage(missCount, totalCount));

				if (this.endWithZeroChunk && !encodedLast)
				{
					buffer = EncodeChunk(ChunkInfo.ZeroChunkInfo);

					this.encodedLast = true;

					hasData = false;

					return AsyncStatus.Completed;
				}

				buffer = null;
				hasData = false;

				return AsyncStatus.Completed;
			}

			totalCount++;

			var chunk = cursor.Current;

			// The header is sent for hits too; only misses need the receiver to get data.
			buffer = EncodeChunk(chunk);

			if (chunk.IsHit)
			{
				hasData = false;

				return AsyncStatus.Completed;
			}

			missCount++;

			pendingChunk = chunk;
			hasData = true;

			return AsyncStatus.Completed;
		}

		/// <summary>
		/// Gets the next encoded data.
		/// </summary>
		/// <param name="callback">The callback.</param>
		public override void GetNextEncodedData(AsyncDataExtract callback)
		{
			if (null == this.pendingChunk)
			{
				throw new InvalidOperationException("Trying to get data without getting valid MISS chunk");
			}

			try
			{
				var data = ArrayAllocator<byte>.Allocate((long)pendingChunk.Length);

				dstStream.Seek(pendingChunk.Offset);

                // pendingChunk is cleared inside the completion, so a second data request before
                // completion still sees the same chunk.
                FileStreamHelper.BeginRead(dstStream, data, data.Length, (source, status, buffer, byteCount, cookie) =>
				{
					var chunk = pendingChunk;
					pendingChunk = null;

					if (ValidateExtractedData(status, buffer, chunk))
					{
						callback(status, buffer);
					}
					else
					{
						// A read that succeeded but fails validation is reported as Failure, never
						// as success with null data.
						callback(status.IsSuccess ? IoStatus.Failure : status, null);
					}
				}, null);
			}
			catch (Exception e)
			{
				if (ExceptionUtils.IsExceptionFatal(e))
				{
					throw;
				}

				// We cannot work with FileException at this level of abstraction.
				logger.Error("Exception thrown when trying to read next encoded data.", e);
				callback(IoStatus.GetIoStatus(e), null);
			}
		}

		/// <summary>
		/// Re-hashes the bytes read and checks both signature and length, so a file that changed
		/// since chunking is not sent under the old hash.
		/// </summary>
		private static bool ValidateExtractedData(IoStatus status, byte[] data, ChunkInfo chunkInfo)
		{
			if (false == status.IsSuccess || null == data)
			{
				return false;
			}

			Signature signature = CalculateSignature(data);
			if (false == signature.Equals(chunkInfo.Hash) || data.Length != chunkInfo.Length)
			{
				logger.ErrorFormat("Signature-data mismatch when extracting block - expected: {0}, actual: {1}, block size: {2}", chunkInfo, signature, data.Length);
				return false;
			}

			return true;
		}

		private static Signature CalculateSignature(byte[] data)
		{
			using (var calc = new Ralsalia.Common.Signatures.SignatureCalc())
			{
				return calc.CalculateSignature(data);
			}
		}
	}
}
