/*
 * Writes one fixed-size record for each chunk of a stream into outputStream, in two passes. The
 * constructor writes a 0 header byte. In the first phase, AddChunk appends one record per chunk in
 * order, using a default signature for chunks that were not written. PrepareForNextPhase rewinds
 * to just after the header. In the second phase, AddChunk walks forward to the matching record and
 * overwrites it, and Validate then rewrites the header as 1. currentChunkOffset, the end offset of
 * the last record passed, is the cursor that both phases share.
 */
using System;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.ChunkStore;

namespace Ralsalia.Net.Signatures
{
	/// <summary>
	///     Chunk (signature) cache saver. It should be constructed empty, than ORed with actual chunk data, than validated (MRSW)
	/// </summary>
	public class ChunkCacher : IChunkCacher
	{
		private static readonly byte[] validSignatureHeader = new byte[] {1};
		private static readonly byte[] invalidSignatureHeader = new byte[] {0};
		private readonly IFileStream outputStream;
		private bool disposed;
		private long currentChunkOffset;
		private bool firstPhase = true;

		public ChunkCacher(IFileStream outputStream)
		{
			this.outputStream = outputStream;
			FileStreamHelper.Write(outputStream, invalidSignatureHeader);
			outputStream.Flush();
		}

		public void AddChunk(ChunkInfo chunk, bool wasWritten)
		{
			if (firstPhase)
			{
				if (wasWritten)
				{
					FileStreamHelper.Write(outputStream, ChunkInfoEncoder.EncodeChunk(chunk));
				}
				else
				{
					// Keeps a record in place for every chunk, so that second-phase offsets still
					// line up with record positions.
					ChunkInfo dummy = new ChunkInfo(default(Signature), chunk.Offset, chunk.Length, false);
					FileStreamHelper.Write(outputStream, ChunkInfoEncoder.EncodeChunk(dummy));
				}

				currentChunkOffset = chunk.Offset + chunk.Length;

				return;
			}

			// we assume that chunk is in stream already
			if (!wasWritten)
				throw new InvalidOperationException("Must add a non written chunk on second phase");

			// Only written chunks are accepted here, and the stream must sit at or before this
			// chunk's record.
			SeekToChunk(chunk);
			FileStreamHelper.Write(outputStream, ChunkInfoEncoder.EncodeChunk(chunk));
			currentChunkOffset = chunk.Offset + chunk.Length;
		}

		private void SeekToChunk(ChunkInfo chunk)
		{
			// Records are only passed forward. With records (0,100) and (100,50), a chunk at
			// offset 100 reads one record; an offset that is not a record boundary reads until the
			// stream ends and throws.
			while (currentChunkOffset != chunk.Offset)
				ReadNextChunk();
		}

		private void ReadNextChunk()
		{
			// read next chunk and increment currentChunkOffset
			// all chunks have identical length (sig side not included)
			const int chunkDataLen = 29;
			byte[] data = new byte[chunkDataLen];
			if (outputStream.Read(data, 0, chunkDataLen) != chunkDataLen)
				throw new InvalidOperationException("Chunk written on second phase was not found in stream");

			ChunkInfo chunkInfo = AbstractChunkDecoder.DecodeChunk(data);
			currentChunkOffset = chunkInfo.Offset + chunkInfo.Length;
		}

		public void PrepareForNextPhase()
		{
			if (!disposed)
			{
				firstPhase = false;
				outputStream.Flush();
				outputStream.Seek(invalidSignatureHeader.Length);
				currentChunkOffset = 0;
			}
		}

		public void Validate()
		{
			outputStream.Seek(0);
			currentChunkOffset = 0;
			outputStream.Flush();
			FileStreamHelper.Write(outputStream, validSignatureHeader);
		}

		public void TearDown()
		{
			try
			{
				outputStream.Flush();
			}
			finally
			{
				disposed = true;
				outputStream.Dispose();
			}
		}
	}
}
