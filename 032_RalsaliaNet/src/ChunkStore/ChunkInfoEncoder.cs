using System;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.Logger;

namespace Ralsalia.Net.ChunkStore
{
	/// <summary>
	///   Provides ChunkInfo data encoding capabilities.
	/// </summary>
	public class ChunkInfoEncoder : IChunkInfoEncoder
	{
		/// <summary>
		/// 16-byte hash + 8-byte offset + 4-byte length + 1-byte hit flag = 29.
		/// </summary>
		public const int ChunkInfoLength = 29;
		protected readonly IEnumerator<ChunkInfo> cursor;
		protected readonly bool endWithZeroChunk;
		protected bool encodedLast;

		public ChunkInfoEncoder(IEnumerator<ChunkInfo> cursor)
			: this(cursor, false)
		{
		}

		public ChunkInfoEncoder(IEnumerator<ChunkInfo> cursor, bool endWithZeroChunk)
		{
			this.endWithZeroChunk = endWithZeroChunk;
			this.cursor = cursor;
			encodedLast = false;
		}

		/// <summary>
		/// Gets the encoded data.
		/// </summary>
		/// <param name="callback">The callback.</param>
		/// <param name="buffer">The buffer.</param>
		/// <param name="hasData">if set to <c>true</c> [has data].</param>
		public virtual AsyncStatus GetNextEncodedHeader(AsyncChunkEncoderResult callback, out byte[] buffer, out bool hasData)
		{
			hasData = false;

			if (cursor.MoveNext())
			{
				buffer = EncodeChunk(cursor.Current);

				return AsyncStatus.Completed;
			}

			// The zero chunk is sent once after the last real chunk, as an end marker.
			if (endWithZeroChunk && !encodedLast)
			{
				buffer = EncodeChunk(ChunkInfo.ZeroChunkInfo);

				encodedLast = true;

				return AsyncStatus.Completed;
			}

			buffer = null;

			return AsyncStatus.Completed;
		}

		/// <summary>
		/// Gets the encoded data.
		/// </summary>
		/// <param name="callback">The callback.</param>
		public virtual void GetNextEncodedData(AsyncDataExtract callback)
		{
			throw new InvalidOperationException("No data is available for ChunkInfo encoder");
		}

		/// <summary>
		///   Encodes the chunk.
		/// </summary>
		/// <param name="chunk"> The chunk.</param>
		/// <returns> Encoded byte array.</returns>
		public static byte[] EncodeChunk(ChunkInfo chunk)
		{
			var encoded = new MemoryStream(ChunkInfoLength);
			var binaryWriter = new BinaryWriter(encoded);
			EncodeChunkInfo(binaryWriter, chunk);

			return encoded.ToArray();
		}

		/// <summary>
		///   Serializes the specified ChunkInfo object.
		/// </summary>
		/// <param name="binaryWriter"> The binary writer.</param>
		/// <param name="chunk"> The chunk.</param>
		protected static void EncodeChunkInfo(BinaryWriter binaryWriter, ChunkInfo chunk)
		{
			binaryWriter.Write(chunk.Hash.Bytes);
			binaryWriter.Write(chunk.Offset);
			binaryWriter.Write(chunk.Length);
			binaryWriter.Write(chunk.IsHit);
		}
	}
}
