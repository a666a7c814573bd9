using Ralsalia.Common.Signatures;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.ChunkStore;

namespace Ralsalia.Net.ChunkStore
{
    /// <summary>
    /// Stores fs blocks by their block signatures in a pocket table
    /// </summary>
    /// <remarks>
    /// Not synchronized!
    /// </remarks>
    public interface IChunkStoreCache
    {
        /// <summary>
        /// Bound on CurrentSize in bytes; implementations are not synchronized, so set it from the
        /// owning thread only.
        /// </summary>
        long MaxSize { get; set; }

        long CurrentSize { get; }

        /// <summary>
        /// Keyed by signature, so storing the same signature twice refers to the same block.
        /// </summary>
        IoStatus Store(Signature signature, byte[] source);

        /// <summary>
        /// Blocking variant that reads the chunk's bytes from the stream before returning.
        /// </summary>
        IoStatus BlockingStore(ChunkInfo chunk, IFileStream stream);

        bool ContainsBlock(Signature signature);

        /// <summary>
        /// Check ContainsBlock first if a miss must be told apart from other results.
        /// </summary>
        byte[] GetBlockData(Signature signature);

        void Close();
    }
}
