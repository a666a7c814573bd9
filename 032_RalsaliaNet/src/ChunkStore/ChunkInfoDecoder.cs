using Ralsalia.Common.Logger;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Signatures;
using ConfigEnvironment = Ralsalia.Common.ConfigEnvironments.ConfigEnvironment;

namespace Ralsalia.Net.ChunkStore
{
	/// <summary>
	///   Chunk info encoded data decoder.
	/// </summary>
	public class ChunkInfoDecoder : AbstractChunkDecoder
	{
		/// <summary>
		///   Empty constructor.
		/// </summary>
		public ChunkInfoDecoder()
			: this(new byte[] { })
		{
		}

		/// <summary>
		///   Constructor accepting the encoded data stream.
		/// </summary>
		/// <param name="encodedStream"> Data stream holding the encoded data.</param>
		public ChunkInfoDecoder(byte[] encodedStream)
			: base(encodedStream)
		{
		}

		/// <summary>
		/// Gets the next chunk info from the stream.
		/// </summary>
		/// <returns>The next chunk info from the stream.</returns>
		public ChunkInfo GetNextChunkInfo()
		{
			return TryGetNextChunkInfo();
		}
	}
}
