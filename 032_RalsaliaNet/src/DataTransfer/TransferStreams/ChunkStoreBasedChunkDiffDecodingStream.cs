/*
 * A receiving-side diff decoder that applies each decoded chunk directly to the destination
 * stream. GetDecoder feeds encoded diff bytes into one persistent ChunkDiffDecoder. Each chunk
 * passed to WriteChunk is written at its own offset, stored in an optional chunk store cache, and
 * registered with the chunk cacher. A running count of written chunks is logged on Close.
 */
namespace Ralsalia.Net.DataTransfer.TransferStreams
{
    using Ralsalia.Common.ChunkStore;
    using Ralsalia.Common.Exceptions;
    using Ralsalia.Common.FileSystem;
    using Ralsalia.Common.Logger;
    using Ralsalia.Net.ChunkStore;
    using Ralsalia.Net.Signatures;

    /// <summary>
    /// A stream which decodes an encoded diff-stream based on changes we make
    /// to the dst stream on each block.
    /// </summary>
    public class ChunkStoreBasedChunkDiffDecodingStream : AbstractChunkDiffDecodingStream
    {
        // ReSharper disable once InconsistentNaming
        protected static readonly ILogger logger = LogFactory.GetLogger(
            typeof(ChunkStoreBasedChunkDiffDecodingStream));

        /// <summary>
        /// Built over an EmptyChunkStore, the same kind of store given to the base constructor;
        /// GetDecoder returns this same instance on every call.
        /// </summary>
        private readonly ChunkDiffDecoder decoder;

        /// <summary>
        /// May be null, in which case StoreChunkInCache does nothing.
        /// </summary>
        private readonly IChunkStoreCache chunkStoreCache;

        private readonly IChunkCacher chunkCacher;

        /// <summary>
        /// Counts the chunks written through WriteChunk; Close logs this value as the number of
        /// missed chunks.
        /// </summary>
        private int totalCount;

        #region Construction

	    /// <summary>
	    /// Creates an instance
	    /// </summary>
	    /// <param name="dstStream"></param>
	    /// <param name="chunkCacher"></param>
	    /// <param name="info"></param>
	    /// <param name="chunkStoreCache"></param>
	    public ChunkStoreBasedChunkDiffDecodingStream(
            IFileStream dstStream, IChunkCacher chunkCacher, TransferStreamInfo info, IChunkStoreCache chunkStoreCache)
            : base(new EmptyChunkStore(), dstStream, info)
        {
            this.chunkCacher = chunkCacher;
            this.chunkStoreCache = chunkStoreCache;
            this.decoder = new ChunkDiffDecoder(new EmptyChunkStore());
        }
        #endregion

        protected override ChunkDiffDecoder GetDecoder(byte[] encodedDiff)
        {
            this.decoder.SupplyBlock(encodedDiff);
            return this.decoder;
        }

        protected override void WriteChunk(Chunk nextChunk)
        {
            ++this.totalCount;
            // Seeking before each write places the data at the chunk's own offset, so the chunks
            // do not have to be contiguous.
            this.dstStream.Seek(nextChunk.Info.Offset);
            this.dstStream.Write(nextChunk.Data);
            // The cache store runs before the chunk cacher is updated; a failed store is only
            // traced and does not stop the chunk from being written or registered.
            this.StoreChunkInCache(nextChunk);
            this.chunkCacher.AddChunk(nextChunk.Info, true);
        }

        private void StoreChunkInCache(Chunk nextChunk)
        {
            if (this.chunkStoreCache != null)
            {
                IoStatus result = this.chunkStoreCache.Store(nextChunk.Info.Hash, nextChunk.Data);
                if (!result.IsSuccess)
                {
                    logger.TraceFormat("Failed to store chunk: {0}, using store: {1}, status: {2}",
                        nextChunk.Info, this.chunkStoreCache.GetType().Name, result);
                }
            }
        }

        public override void Close(bool closeOnError)
        {
            // The stream's name and size are logged together with totalCount before the base close
            // runs.
            logger.VerboseFormat(
                "Block-level diff finished for {0}, size: {1}, miss chunks: {2}",
                this.Info.Name, this.Info.Size, this.totalCount);
            base.Close(closeOnError);
        }
    }
}
