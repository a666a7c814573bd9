/*
 * Holds a chunk's bytes with a found flag; the two shared instances mean not found and found
 * without bytes.
 */
using Ralsalia.Common;

namespace Ralsalia.Net.ChunkStore
{
	public class ChunkData
	{
		public static readonly ChunkData EmptyChunkData = new ChunkData(null, false);
		public static readonly ChunkData FoundButShouldNotCopyChunkData = new ChunkData(null, true);

		public byte[] Data { get; set; }
		public bool Found { get; set; }

		/// <summary>
		/// Found is derived from the data, so null bytes mean not found.
		/// </summary>
		public ChunkData(byte[] data)
			: this(data, data != null)
		{
		}

		public ChunkData(byte[] data, bool found)
		{
			Data = data;
			Found = found;
		}
	}
}
