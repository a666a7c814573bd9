using Ralsalia.Common;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Stat;
using Ralsalia.Net.ChunkStore.DataStructures;
using System;
using System.Collections.Generic;

namespace Ralsalia.Net.ChunkStore
{
	/// <summary>
	///     A container class which holds a cache for a group of chunks.
	///     Handles memory allocations and writing to disk.
	///     The format of the file is:
	///     HEADER|SIGNATURE1-\
	///           |  offset     |
	///           |  length     |
	///           |             |-->DATA1 (beginning in 'offset')
	///           |  ...        |
	///           |SIGNATUREn--\|
	///           |  offset     ||
	///           |  length     ||->DATAn (beginning in 'offset')
	///           |             ||
	///           |-------------|/
	/// </summary>
	public class ChunkStoreCacheContainer : IDisposable
	{
		private static readonly ILogger logger = LogFactory.GetLogger(typeof(ChunkStoreCacheContainer));
		private static readonly StatManager<CounterNames> statManager = StatManager<CounterNames>.Instance;

		/// <summary>
		///     Initialized an instance from an existing disk resident.
		/// </summary>
		/// <param name="stream"> The disk file. </param>
		/// <param name="groupId"> The group this container belongs to. </param>
		/// <param name="writeLock"> The container lock. </param>
		/// <param name="sizeChange"> The size of all chunks addition to memory. </param>
		/// <param name="updateHitCountAction"> An action to perform with the container's hit count. </param>
		/// <param name="getHitCountAction"> A function to retrieve the updated hit count. </param>
		/// <returns> An instance of a valid container, initialized with the container's persistent state. </returns>
		public static ChunkStoreCacheContainer LoadFromExisting(IFileStream stream, int groupId, out long sizeChange, Object writeLock,
			Action<int> updateHitCountAction, Func<int> getHitCountAction)
		{
			// The first 4 bytes hold the total header length, so they are read on their own before
			// the whole header can be sized.
			byte[] lenBuffer = new byte[HeaderLenFieldLen];
			stream.Seek(0);
			int read = stream.Read(lenBuffer, 0, lenBuffer.Length);
			if (read < lenBuffer.Length)
				throw new InvalidContainerException("The header length of the container was too small ({0}).", read);
			int headerLen = DataUtils.ReadDword(lenBuffer, 0);
			// A header shorter than 16 bytes cannot hold the four fixed fields (length, hit count,
			// signature count, next data offset).
			if (headerLen < IndexStartOffset)
				throw new InvalidContainerException("The header length of the container was too small ({0}).", headerLen);
			byte[] wholeHeader = ArrayAllocator<byte>.Allocate(headerLen);
			// Reads again from 0, so that the offsets inside wholeHeader match file offsets,
			// including the length field.
			stream.Seek(0);
			read = stream.Read(wholeHeader, 0, wholeHeader.Length);
			if (read < headerLen)
				throw new InvalidContainerException("Unable to read container header");
			try
			{
				int hitCount;
				// The hit count is passed to the callback only after the index has been parsed
				// without error.
				var container = new ChunkStoreCacheContainer(stream, wholeHeader, groupId, out sizeChange, out hitCount, writeLock, getHitCountAction);
				updateHitCountAction(hitCount);
				return container;
			}
			catch (Exception ex)
			{
				// Fatal exceptions go through unchanged; all others are wrapped as an invalid
				// container.
				if (ExceptionUtils.IsExceptionFatal(ex))
					throw;
				throw new InvalidContainerException("Unable to load existing container from disk", ex);
			}
		}

		/// <summary>
		///     Initializes a new container instance from scratch.
		/// </summary>
		/// <param name="stream"> The file on disk the container represents. The stream may already have a size, but must be empty of data. </param>
		/// <param name="groupId"> The group this container belongs to. </param>
		/// <param name="writeLock"> A lock that controls access when flushing data to disk. </param>
		/// <param name="getHitCountAction"> A callback for when the container needs to flush. </param>
		public static ChunkStoreCacheContainer CreateNew(IFileStream stream, int headerLen, int groupId, Object writeLock, Func<int> getHitCountAction)
		{
			// Create the header
			var headerData = ArrayAllocator<byte>.Allocate(headerLen);
			DataUtils.WriteDword(headerLen, headerData, HeaderLenFieldOffset);
			DataUtils.WriteDword(0, headerData, HitCountFieldOffset);
			DataUtils.WriteDword(0, headerData, SignatureCountFieldOffset);
			// Data starts right after the reserved header region, e.g. headerLen 4096 puts the
			// first chunk at file offset 4096.
			DataUtils.WriteDword(headerLen, headerData, NextDataOffsetFieldOffset);
			stream.Seek(0);
			FileStreamHelper.Write(stream, headerData);

			// Reset statistics
			if (ConfigEnvironment.GetConfigBool("chunkCacheCalcGroupStat", false))
			{
				// A new container starts empty, so the per-group chunk size counter starts again
				// from zero.
				statManager.ResetByContext(CounterNames.ChunkStoreCacheGroupSize, groupId);
			}

			return new ChunkStoreCacheContainer(stream, headerLen, groupId, writeLock, getHitCountAction);
		}

		private ChunkStoreCacheContainer(IFileStream stream, int headerLen, int groupId, Object writeLock, Func<int> getHitCountAction)
		{
			CommonInit(stream, writeLock);
			this.headerLen = headerLen;
			this.groupId = groupId;
			this.getHitCountAction = getHitCountAction;
			nextDataOffset = (uint) headerLen; //	For a new container, the first chunk is headerLen bytes from the beginning (offset is based from the beginning of the file)
		}

		/// <summary>
		///     Initializes a new instance of ChunkStoreCacheContainer by reading internal indices from the specified byte array.
		/// </summary>
		/// <param name="stream"> The file this container represents. </param>
		/// <param name="data"> The data upholding information on the container's cached blocks. </param>
		/// <param name="writeLock"> A lock that controls access when flushing data to disk. </param>
		/// <param name="sizeChange"> The total size of the containers non-pending blocks. </param>
		/// <param name="hitCount"> The hit count upon exiting the container. </param>
		/// <param name="groupId"> The group this container belongs to. </param>
		/// <param name="getHitCountAction"> A callback for when the container needs to flush. </param>
		private ChunkStoreCacheContainer(IFileStream stream, byte[] data, int groupId, out long sizeChange, out int hitCount, Object writeLock, Func<int> getHitCountAction)
		{
			// Store ID
			this.groupId = groupId;
			this.getHitCountAction = getHitCountAction;

			//	Init instance members
			CommonInit(stream, writeLock);

			// Read the global header information
			headerLen = DataUtils.ReadDword(data, HeaderLenFieldOffset);
			// Offsets 4 and 8 are the hit count and signature count fields.
			hitCount = DataUtils.ReadDword(data, HitCountFieldOffset);
			int numBlocks = DataUtils.ReadDword(data, SignatureCountFieldOffset);
			nextDataOffset = (uint) DataUtils.ReadDword(data, NextDataOffsetFieldOffset);

			//	Initialize index of blocks
			blocks = new CompactHashSet<SlimChunkInfo>();
			int offset = IndexStartOffset;
			long chunksSize = 0;
			long memoryIncrease = 0;
			// Index entries are 24 bytes each, starting at 16, so entry i starts at 16 + 24 * i;
			// numBlocks is taken from the file as is.
			for (int i = 0; i < numBlocks; i++)
			{
				// Load the block information
				var signature = Signature.FromByteArray(data, offset);
				// Steps past the 16-byte signature; IndexStartOffset is used here because it has
				// the same value.
				offset += IndexStartOffset;
				var blockDataOffset = (uint) DataUtils.ReadDword(data, offset);
				offset += OffsetFieldLen;
				int blockLen = DataUtils.ReadDword(data, offset);
				offset += LengthFieldLen;

				// Update our entries
				blocks.Add(new SlimChunkInfo(signature, blockDataOffset, blockLen));
				memoryIncrease += IndexStartOffset + ChunkStoreBlockInfo.Size;
				chunksSize += blockLen;
			}

			// The memory is counted only once the whole index has loaded, so the counter never
			// holds a partial index.
			memorySize += memoryIncrease;
			statManager.Add(CounterNames.ChunkStoreCacheMemoryFootprint, memoryIncrease);

			if (calcGroupStat)
			{
				statManager.AddByContext(CounterNames.ChunkStoreCacheGroupSize, groupId, chunksSize);
			}
			// Only chunk payload bytes are reported, not index or bookkeeping memory.
			sizeChange = chunksSize;
		}

		private void CommonInit(IFileStream stream, Object writeLock)
		{
			this.stream = stream;
			this.writeLock = writeLock;
			disposed = false;
			overflowNotified = false;
			blocks = new CompactHashSet<SlimChunkInfo>();
			pendingBlocks = new HashSet<Signature>();
			pendingBlockData = new Queue<PendingBlockInfo>();
			pendingDataSize = 0;
			// The group statistic flag is read once per container, not on every add.
			calcGroupStat = ConfigEnvironment.GetConfigBool("chunkCacheCalcGroupStat", false);
		}

		/// <summary>
		///     Lists all the blocks held by the container.
		/// </summary>
		public IEnumerable<ChunkInfo> Blocks
		{
			get
			{
				// This also yields blocks still waiting to be written, since AddBlock registers
				// them here straight away.
				foreach (var info in blocks.Entries)
				{
					yield return info.ToChunkInfo();
				}
			}
		}

		/// <summary>
		///     Check whether a block exists in the container.
		/// </summary>
		/// <param name="s"> The signature of the block to check for. </param>
		public bool HasBlock(Signature s)
		{
			return HasBlock(s, null);
		}

		/// <summary>
		///     Check whether a block exists in the container.
		/// </summary>
		/// <param name="s"> The signature of the block to check for. </param>
		/// <param name="length"> (Optional) The length of the block to check for. </param>
		public bool HasBlock(Signature s, int? length)
		{
			// Pending blocks return true before the length check, so a length mismatch is only
			// detected for flushed blocks.
			if (pendingBlocks.Contains(s)) //	pending are considered existing
				return true;
			SlimChunkInfo found;
			if (!blocks.TryGetValue(s, out found))
				return false;
			if (length.HasValue && found.Length != length.Value)
			{
				logger.ErrorFormat("ChunkStore inconsistency for signature {0} - expected size: {1}, found: {2}", s, length.Value, found.Length);
				return false;
			}
			return true;
		}

		/// <summary>
		///     Extracts the data of a block.
		/// </summary>
		/// <param name="s"> The block's signature. </param>
		/// <returns> The contained block or null if it's unavailable. </returns>
		public byte[] ExtractBlock(Signature s)
		{
			byte[] result;
			if (pendingBlocks.Contains(s)) //	Pending writes are not in the index and are not on disk yet, need to treat separately
			{
				result = GetFromPending(s);
			}
			else
			{
				SlimChunkInfo blockInfo;
				// A miss is detected through IsEmpty rather than through the TryGetValue result.
				blocks.TryGetValue(s, out blockInfo);
				if (blockInfo.IsEmpty)
					return null;

				// Read the requested block from the disk
				byte[] buf = ArrayAllocator<byte>.Allocate(blockInfo.Length);
				stream.Seek(blockInfo.Offset);
				int read = stream.Read(buf, 0, buf.Length);
				// A short read, e.g. from a truncated file, is reported as a missing block rather
				// than as an exception.
				if (read < buf.Length)
				{
					logger.WarnFormat("Unexpected block size in cache, expected: {0}, read: {1}", buf.Length, read);
					return null;
				}
				result = buf;
			}
			return result;
		}

		/// <summary>
		///     Adds a block for future use by the container.
		/// </summary>
		/// <param name="sizeChange"> The size by which the total data size has changed after the operation. </param>
		public AddBlockResult AddBlock(Signature s, byte[] data, out long sizeChange)
		{
			// Check if we are about to overflow
			int signatureOffset = IndexStartOffset + blocks.Count * StoredBlockSize;
			// On overflow nothing is changed, so the caller can put the block into another
			// container.
			if (IsOverflow(signatureOffset, data.Length))
			{
				NotifyOverflow();
				sizeChange = 0;
				return AddBlockResult.ContainerOverflow;
			}

			// Group Statistics
			if (calcGroupStat)
			{
				statManager.AddByContext(CounterNames.ChunkStoreCacheGroupSize, groupId, data.Length);
			}

			// The change in data size
			sizeChange = data.Length;

			// Prepare to insert the block to the container
			var blockInfo = new PendingBlockInfo(s, signatureOffset, nextDataOffset, data);
			// The block is indexed before it is written, so HasBlock and Blocks see it at once and
			// its disk range is reserved.
			blocks.Add(new SlimChunkInfo(s, nextDataOffset, data.Length));
			statManager.Add(CounterNames.ChunkStoreCacheMemoryFootprint, IndexStartOffset + ChunkStoreBlockInfo.Size);
			memorySize += IndexStartOffset + ChunkStoreBlockInfo.Size;
			// Reserves the data range, e.g. offset 4096 plus a 1000-byte chunk moves the next
			// offset to 5096.
			nextDataOffset += (uint) data.Length;
			return EnqueueWrite(blockInfo);
		}

		private bool IsOverflow(int signatureOffset, int dataLen)
		{
			// The next entry must end before headerLen, e.g. headerLen 256 holds 9 entries and
			// refuses the 10th, which would end exactly at 256.
			bool signatureOverflow = (signatureOffset + StoredBlockSize >= headerLen);
			// uint plus int is evaluated as long, so the sum cannot wrap before the comparison.
			bool dataOverflow = (nextDataOffset + dataLen >= uint.MaxValue);
			return signatureOverflow || dataOverflow;
		}

		private void NotifyOverflow()
		{
			statManager.Increment(CounterNames.ChunkStoreCacheGroupOverflow);
			// The counter counts every overflow; the log line is written only once per container.
			if (!overflowNotified)
			{
				logger.DebugFormat("Overflow for group {0}, current count: {1:N0}, current size: {2:N0}", groupId, blocks.Count, nextDataOffset);
				overflowNotified = true;
			}
		}

		/// <summary>
		///     Calculates on-disk footprint (after flush) of the container.
		/// </summary>
		public long CalculateDiskSize()
		{
			long totalSize = 0;
			foreach (var info in blocks.Entries)
			{
				totalSize += info.Length;
			}
			// blocks already includes pending entries, so their bytes are removed to count only
			// what is on disk.
			return totalSize - pendingDataSize; //	all pending writes are not on disk yet.
		}

		/// <summary>
		///     Flushes all pending data to disk. Operations which succeeded are committed.
		///     Depending on the ChunkStoreCacheConcurrentWrites flag, flushes are either done sequentially
		///     or using a lock-free approach.
		/// </summary>
		public AddBlockResult Flush()
		{
			return FlushWriteQueue();
		}

		#region Helpers

		public void Dispose()
		{
			if (disposed)
				return;
			// Gives back all memory this container added to the shared counter; a repeated Dispose
			// does nothing.
			statManager.Subtract(CounterNames.ChunkStoreCacheMemoryFootprint, memorySize);
			memorySize = 0;
			stream.Dispose();
			disposed = true;
		}


		private byte[] GetFromPending(Signature signature)
		{
			byte[] result = null;
			foreach (PendingBlockInfo blockInfo in pendingBlockData)
			{
				if (blockInfo.Signature.Equals(signature))
				{
					result = blockInfo.Data;
					break;
				}
			}
			if (result == null)
				logger.WarnFormat("Internal inconsistency - unable to find pending-write block for {0}", signature);
			return result;
		}

		private AddBlockResult EnqueueWrite(PendingBlockInfo blockInfo)
		{
			pendingBlocks.Add(blockInfo.Signature);
			pendingBlockData.Enqueue(blockInfo);
			long memoryIncrease = IndexStartOffset + blockInfo.Size;
			memorySize += memoryIncrease;
			statManager.Add(CounterNames.ChunkStoreCacheMemoryFootprint, memoryIncrease);
			pendingDataSize += blockInfo.Data.Length;
			// The threshold is read on every enqueue; with the default 65536 a flush starts once
			// more than 65536 bytes are pending.
			int flushSize = Ralsalia.Common.ConfigEnvironments.ConfigEnvironment.GetConfigNumericInt("chunkStoreCacheWriteFlushSize", DefaultWriteFlushSize);
			if (pendingDataSize > flushSize)
				return FlushWriteQueue();
			return new AddBlockResult(AddBlockResultStatus.Success, 0);
		}

		private AddBlockResult FlushWriteQueue()
		{
			// An empty queue must return here, because the flush reads the first queued entry with
			// Peek.
			if (pendingDataSize == 0)
				return new AddBlockResult(AddBlockResultStatus.Success, 0);
			// When concurrent writes are on (the default), the flush skips writeLock.
			if (ConfigEnvironment.GetConfigBool("chunkStoreCacheConcurrentWrites", true))
				return SafeFlushNonEmptyQueue();
			AddBlockResult result;
			lock (writeLock)
			{
				result = SafeFlushNonEmptyQueue();
			}
			return result;
		}

		private AddBlockResult SafeFlushNonEmptyQueue()
		{
			AddBlockResult result;
			try
			{
				UpdateGlobalHeader(blocks.Count, nextDataOffset, getHitCountAction()); //	it's ok an update may happen while using new blocks - data will not be
				//	visible on disk anyway.
				var indexToWrite = new MemoryBasedStream(StoredBlockSize * pendingBlockData.Count);
				// Pending entries have consecutive index slots and data offsets, so each region is
				// written with one seek and one write, starting at the first entry.
				int oldSigOffset = pendingBlockData.Peek().SignatureOffset;
				foreach (PendingBlockInfo blockInfo in pendingBlockData)
				{
					FileStreamHelper.Write(indexToWrite, blockInfo.Signature.Bytes);
					FileStreamHelper.Write(indexToWrite, EncodeOffsetLen(blockInfo));
				}
				var dataToWrite = new MemoryBasedStream();
				uint oldDataOffset = pendingBlockData.Peek().DataOffset;
				long memoryDecrease = 0;
				foreach (PendingBlockInfo blockInfo in pendingBlockData)
				{
					FileStreamHelper.Write(dataToWrite, blockInfo.Data);
					memoryDecrease += blockInfo.Size;
				}
				stream.Seek(oldSigOffset);
				FileStreamHelper.Write(stream, indexToWrite.ToByteArray());
				stream.Seek(oldDataOffset);
				byte[] dataToWriteBytes = dataToWrite.ToByteArray();
				FileStreamHelper.Write(stream, dataToWriteBytes);
				// Undoes the 16 bytes per block that EnqueueWrite added on top of blockInfo.Size.
				memoryDecrease += pendingBlocks.Count*16L;
				memorySize -= memoryDecrease;
				statManager.Subtract(CounterNames.ChunkStoreCacheMemoryFootprint, memoryDecrease);
				pendingBlockData.Clear();
				pendingBlocks.Clear();
				pendingDataSize = 0;
				result = new AddBlockResult(AddBlockResultStatus.Success, dataToWriteBytes.Length);
			}
			catch (Exception ex)
			{
				// Non-fatal I/O errors become a Failure result instead of an exception.
				ExceptionUtils.ReThrowExceptionIfFatal(ex);
				result = AddBlockResult.Failure;
			}
			return result;
		}

		/// <summary>
		/// The 8 bytes that follow a signature in an index entry: data offset, then length.
		/// </summary>
		private static byte[] EncodeOffsetLen(PendingBlockInfo blockInfo)
		{
			var bytes = new byte[OffsetFieldLen + LengthFieldLen];
			DataUtils.WriteDword(blockInfo.DataOffset, bytes, 0);
			DataUtils.WriteDword(blockInfo.Data.Length, bytes, OffsetFieldLen);
			return bytes;
		}

		/// <summary>
		/// Writes the 12 bytes from offset 4 (hit count, signature count, next data offset); the
		/// header length field is never rewritten.
		/// </summary>
		private void UpdateGlobalHeader(int newBlockCount, uint newDataOffset, int hits)
		{
			var buf = new byte[HitCountFieldLen + SignatureCountFieldLen + NextDataOffsetFieldLen];
			DataUtils.WriteDword(hits, buf, 0);
			DataUtils.WriteDword(newBlockCount, buf, HitCountFieldLen);
			DataUtils.WriteDword(newDataOffset, buf, HitCountFieldLen + SignatureCountFieldLen);
			stream.Seek(HitCountFieldOffset);
			FileStreamHelper.Write(stream, buf);
		}

		private class PendingBlockInfo
		{
			public Signature Signature { get; private set; }
			public int SignatureOffset { get; private set; }
			public UInt32 DataOffset { get; private set; }
			public byte[] Data { get; private set; }

			public int Size
			{
				// Index entry bytes plus payload, i.e. the memory a queued block holds until it is
				// flushed.
				get { return StoredBlockSize + Data.Length; }
			}

			public PendingBlockInfo(Signature signature, int signatureOffset, uint dataOffset, byte[] data)
			{
				Signature = signature;
				SignatureOffset = signatureOffset;
				DataOffset = dataOffset;
				Data = data;
			}

			public override string ToString()
			{
				return string.Format("[signature={0}, data_offset={1}, len={2}]", Signature, DataOffset, Data.Length);
			}
		}

		#region public constants and members

		/// <summary>
		/// One index entry: signature bytes plus a 4-byte offset and a 4-byte length.
		/// </summary>
		public const int StoredBlockSize = 24;

		#endregion

		#region private members

		private long memorySize;

		private IFileStream stream;
		private Object writeLock;

		private CompactHashSet<SlimChunkInfo> blocks;

		private HashSet<Signature> pendingBlocks;
		private Queue<PendingBlockInfo> pendingBlockData;
		private int pendingDataSize;

		private readonly int headerLen;
		private readonly int groupId;
		private readonly Func<int> getHitCountAction;
		private uint nextDataOffset;

		private bool disposed;

		private bool overflowNotified;
		private bool calcGroupStat;

		#endregion

		#region Constants

		private const int HeaderLenFieldOffset = 0;
		private const int HeaderLenFieldLen = 4;

		private const int HitCountFieldOffset = 4;
		private const int HitCountFieldLen = 4;

		private const int SignatureCountFieldOffset = 8;
		private const int SignatureCountFieldLen = 4;

		private const int NextDataOffsetFieldOffset = 12;
		private const int NextDataOffsetFieldLen = 4;

		private const int IndexStartOffset = 16;

		private const int OffsetFieldLen = 4;
		private const int LengthFieldLen = 4;

		private const int DefaultWriteFlushSize = 65536;

		#endregion

		#endregion
	}
}
