using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.DataStructures;
using Ralsalia.Net.ChunkStore.DataStructures;
using System;
using System.Collections.Generic;

namespace Ralsalia.Net.ChunkStore
{
	/// <summary>
	///     A chunk store based on a file stream.
	///     It is assumed that the underlying stream does not change, hence we maintain an in-memory
	///     map of all chunks and their offset. In the same context, a getStreamAction is supplied
	///     so that a caller can reopen the stream when needed.
	/// </summary>
	public class FileStreamBasedChunkStore : IChunkStore
	{
		private static readonly ILogger logger = LogFactory.GetLogger(typeof(FileStreamBasedChunkStore));

		private readonly IEnumerable<ChunkInfo> chunks;
		private readonly IFileStream dataStream;
		private readonly IChunkStoreCache chunkCache;
		private readonly long sizeToRelease;
		private readonly IMemoryCounter counter;

		/// <summary>
		/// The chunk index is built on the first lookup, not in the constructor.
		/// </summary>
		private bool isIndexed;
		private CompactHashSet<SlimChunkInfo> chunkSet;
		private bool disposed;

		/// <summary>
		///     Initializes a new instance of the ChunkStore class.
		/// </summary>
		/// <param name="dataStream"> The underlying data stream containing the chunks. </param>
		/// <param name="chunkCache"> A cache instance. </param>
		public FileStreamBasedChunkStore(IEnumerable<ChunkInfo> chunks, IFileStream dataStream, IChunkStoreCache chunkCache, long sizeToRelease, IMemoryCounter counter)
		{
			this.chunks = chunks;
			this.dataStream = dataStream;
			this.chunkCache = chunkCache;
			this.sizeToRelease = sizeToRelease;
			this.counter = counter;
			isIndexed = false;
		}

		#region Implementation of IChunkStore

		public ChunkInfo FindBlock(Signature signature, long offsetInTarget, int lengthInTarget)
		{
			if (!isIndexed)
				InitChunkMap();
			SlimChunkInfo chunkInfo;
			if (chunkSet.TryGetValue(signature, out chunkInfo))
				return chunkInfo.ToChunkInfo();
			// A cache hit has no offset in this data stream, so it is reported with offset 0 and
			// the caller's length.
			if (chunkCache != null && chunkCache.ContainsBlock(signature))
				return new ChunkInfo(signature, 0, lengthInTarget, true);
			return null;
		}

		public ChunkData TryGetBlockData(ChunkInfo chunkInfo)
		{
			if (!isIndexed)
				InitChunkMap();
			// The data stream takes priority over the cache when both hold the signature.
			if (chunkSet.ContainsKey(chunkInfo.Hash))
				return ExtractFromDataStream(chunkInfo);
			if (chunkCache != null)
				return new ChunkData(chunkCache.GetBlockData(chunkInfo.Hash));
			return ChunkData.EmptyChunkData;
		}

		private ChunkData ExtractFromDataStream(ChunkInfo chunkInfo)
		{
			// Without a stream, the chunk is reported as found but no bytes are returned.
			if (dataStream == null)
				return ChunkData.FoundButShouldNotCopyChunkData;
			byte[] buffer = ArrayAllocator<byte>.Allocate(chunkInfo.Length);
			dataStream.Seek(chunkInfo.Offset);
			int read = dataStream.Read(buffer, 0, buffer.Length);
			if (read < buffer.Length)
			{
				logger.ErrorFormat("Unexpected block size in data stream, expected: {0}, read: {1}", buffer.Length, read);
				return ChunkData.EmptyChunkData;
			}
			Signature actual = CalculateSignature(buffer);
			// A mismatch is logged and no bytes are returned.
			if (!actual.Equals(chunkInfo.Hash))
			{
				logger.ErrorFormat("Signature-data mismatch when reading block from data stream - expected: {0}, actual: {1}, block size: {2}",
					chunkInfo.Hash, actual, buffer.Length);
				return ChunkData.EmptyChunkData;
			}
			return new ChunkData(buffer);
		}

		public void TearDown()
		{
			if (disposed)
				return;
			if (dataStream != null)
				dataStream.Close();
			// The memory counter is freed once only, since a repeated TearDown returns early.
			counter.Free(sizeToRelease);
			chunkSet = null;
			disposed = true;
		}

		#endregion

		#region Private's

		private void InitChunkMap()
		{
			// Indexing needs the chunk list; a store built with null chunks throws on its first
			// lookup.
			if (chunks == null)
				throw new ApplicationException("Unable to index file stream - no chunks supplied");
			logger.TraceFormat("Indexing chunks from a file, total size: {0:N0} bytes", dataStream != null ? dataStream.Length.ToString() : "UNKNOWN");
			chunkSet = new CompactHashSet<SlimChunkInfo>();
			foreach (ChunkInfo chunk in chunks)
			{
				chunkSet.Add(new SlimChunkInfo(chunk));
			}
			logger.TraceFormat("Loaded file stream chunk store, total chunks: {0:N0}", chunkSet.Count);
			isIndexed = true;
		}

		private static Signature CalculateSignature(byte[] data)
		{
			using (var calc = new SignatureCalc())
				return calc.CalculateSignature(data);
		}

		#endregion
	}
}
