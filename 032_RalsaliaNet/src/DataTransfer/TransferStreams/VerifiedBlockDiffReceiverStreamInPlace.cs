/*
 * A receiver for an in-place block diff. It starts with a SignatureBasedInPlaceDiffStream and,
 * when the active stream is switched, can move to a decoder that validates the written file
 * against the block signatures. The choice is made once in the constructor from the stream info
 * and the hints; if the verifying decoder is not chosen, the base class's switch is used.
 */
namespace Ralsalia.Net.DataTransfer.TransferStreams
{
    using Ralsalia.Common.FileSystem;
    using Ralsalia.Net.ChunkStore;
    using Ralsalia.Net.Client;
    using Ralsalia.Common.Logger;
    using Ralsalia.Net.Signatures;

    /// <summary>
    /// Verifies a block signature and performs diff.
    /// </summary>
    public class VerifiedBlockDiffReceiverStreamInPlace : BlockDiffReceiverStreamBase
    {
        /// <summary>
        /// Computed once at construction and read on every call to ChangeActiveStream.
        /// </summary>
        private readonly bool shouldCreateVerifiedStream;

        public VerifiedBlockDiffReceiverStreamInPlace(
            IChunkStore selfChunkStore, IChunkStore sideChunkStore,
            IFileStream dstStream, IChunkCacher chunkCacher, TransferStreamInfo info,
            IXmitTarget xmitTarget, IChunkStoreCache chunkStoreCache, FileStreamFlags hints) :
            base(dstStream, chunkCacher, info, xmitTarget, chunkStoreCache)
        {
            this.shouldCreateVerifiedStream = ShouldCreateVerifiedStream(info, hints);
            this.activeStream = new SignatureBasedInPlaceDiffStream(
                selfChunkStore, sideChunkStore, dstStream, chunkCacher, info, this);
        }

        protected override void ChangeActiveStream()
        {
            if (this.shouldCreateVerifiedStream)
            {
                // The old stream is closed without error before it is replaced. The final argument
                // validateAll is true, so the whole destination file is validated when the new
                // stream closes, not only the part from its current offset.
                this.activeStream.Close(false);
                logger.TraceFormat("Creating BlockSignedFileStream with {0} blocks", this.Info.BlockSignatures.Count);
                this.activeStream = new VerifiedChunkStoreBasedChunkDiffDecodingStream(this.dstStream, this.ChunkCacher, this.Info, this.chunkStoreCache, true);
            }
            else
            {
                base.ChangeActiveStream();
            }
        }

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(VerifiedBlockDiffReceiverStreamInPlace));
    }
}
