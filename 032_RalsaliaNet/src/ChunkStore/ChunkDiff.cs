using System.Collections.Generic;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.ChunkStore
{
	/// <summary>
	///   Implementation of IDiff interface
	/// </summary>
	public class ChunkDiff : IChunkDiff
	{
		private readonly IChunkSplitter chunkSplitter;

		/// <summary>
		/// Initializes a new instance of the <see cref="ChunkDiff"/> class.
		/// </summary>
		/// <param name="chunkSplitter">The chunk splitter.</param>
		public ChunkDiff(IChunkSplitter chunkSplitter)
		{
			this.chunkSplitter = chunkSplitter;
		}

		#region IDiff Members

		/// <summary>
		///   Does the diff between src and dst sequences.
		/// </summary>
		/// <param name="src"> The src.</param>
		/// <param name="dst"> The DST.</param>
		/// <returns> Diff sequence.</returns>
		public IEnumerable<ChunkInfo> CreateDiff(IEnumerable<ChunkInfo> src, IEnumerable<ChunkInfo> dst)
		{
			var srcSet = new Dictionary<Signature, ChunkInfo>();

			foreach (var node in src)
			{
				// When src has duplicate hashes, the last one wins.
				srcSet[node.Hash] = node;
			}

			foreach (var chunk in dst)
			{
				ChunkInfo cachedChunk = null;
				bool isHit = srcSet.TryGetValue(chunk.Hash, out cachedChunk);

				ChunkInfo diffChunk = isHit
				                        	? new ChunkInfo(cachedChunk)
				                        	: new ChunkInfo(chunk);
				diffChunk.IsHit = isHit;

				yield return diffChunk;
			}
		}

		/// <summary>
		///   Does the diff between src and dst files.
		/// </summary>
		/// <param name="src"> The src file.</param>
		/// <param name="dst"> DST file.</param>
		/// <returns> Diff sequence.</returns>
		public IEnumerable<ChunkInfo> CreateDiff(IFileStream src, IFileStream dst)
		{
			IEnumerable<ChunkInfo> srcHashes = chunkSplitter.EnumerateHashes(src);
			IEnumerable<ChunkInfo> dstHashes = chunkSplitter.EnumerateHashes(dst);

			// Lazy: neither file is hashed until the result is enumerated.
			return CreateDiff(srcHashes, dstHashes);
		}

		/// <summary>
		///   Applies the diff block.
		/// </summary>
		/// <param name="src"> The src.</param>
		/// <param name="dst"> The DST.</param>
		/// <param name="diffBlock"> The diff block.</param>
		/// <param name="diffData"> The diff data.</param>
		public void ApplyDiffBlock(IFileStream src, IFileStream dst, ChunkInfo diffBlock, byte[] diffData)
		{
			if (false == diffBlock.IsHit)
			{
				FileStreamHelper.Write(dst, diffData);
			}
			else
			{
				src.Seek(diffBlock.Offset);

				byte[] data = ArrayAllocator<byte>.Allocate(diffBlock.Length);
				src.Read(data, 0, data.Length);

				FileStreamHelper.Write(dst, data);
			}
		}

		#endregion
	}
}
