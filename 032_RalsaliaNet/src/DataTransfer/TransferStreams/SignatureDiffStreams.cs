namespace Ralsalia.Net.DataTransfer.TransferStreams
{
    using System.Security.Cryptography;
    using Ralsalia.Common;
    using Ralsalia.Common.FileSystem;
    using Ralsalia.Net.ChunkStore;
    using Ralsalia.Net.Client;
    using Ralsalia.Net.Signatures;

    /// <summary>
    /// A diff stream which updates a file with prepected diff stream
    /// </summary>
    public class SignatureBasedDiffStream : SignatureBasedDiffStreamBase
    {
        /// <summary>
        /// Initializes a new instance of the SignatureBasedDiffStream class.
        /// </summary>
        /// <param name="chunkStore">The chunk store on which the diff is performed</param>
        /// <param name="diffStream">The diff stream to be used for the diff</param>
        /// <param name="chunkCacher">The chunk cacher</param>
        /// <param name="reqInfo">The transfer stream info</param>
        /// <param name="xmitTarget">The xmit target</param>
        public SignatureBasedDiffStream(IChunkStore chunkStore, IFileStream diffStream, IChunkCacher chunkCacher, TransferStreamInfo reqInfo, IXmitTarget xmitTarget)
            : base(new ChunkStoreBasedChunkDiff(chunkStore, diffStream), chunkStore, diffStream, chunkCacher, reqInfo, xmitTarget)
        {
        }
    }

    /// <summary>
    /// A diff stream which updates a file with prepected diff stream
    /// </summary>
    /// <remarks>In this diff, blocks are copied from side chunk store</remarks>
    public class SignatureBasedInPlaceDiffStream : SignatureBasedDiffStreamBase
    {
        /// <summary>
        /// The side chunk store
        /// </summary>
        private readonly IChunkStore sideChunkStore;

        /// <summary>
        /// Initializes a new instance of the SignatureBasedInPlaceDiffStream class.
        /// </summary>
        /// <param name="selfChunkStore">The self chunk store on which the diff is performed</param>
        /// <param name="sideChunkStore">The parallel (or side) chunk store</param>
        /// <param name="diffStream">The diff stream to be used for the diff</param>
        /// <param name="chunkCacher">The chunk cacher</param>
        /// <param name="reqInfo">The transfer stream info</param>
        /// <param name="xmitTarget">The xmit target</param>
        public SignatureBasedInPlaceDiffStream(
            IChunkStore selfChunkStore,
            IChunkStore sideChunkStore,
            IFileStream diffStream,
            IChunkCacher chunkCacher,
            TransferStreamInfo reqInfo,
            IXmitTarget xmitTarget)
                : base(new InPlaceChunkDiff(selfChunkStore, sideChunkStore, diffStream), selfChunkStore, diffStream, chunkCacher, reqInfo, xmitTarget)
        {
            // The reference is kept only so Close can tear the side store down; the in-place diff
            // also gets it, and reads blocks from it.
            this.sideChunkStore = sideChunkStore;
        }

        /// <summary>
        /// Performs the last required actions
        /// </summary>
        /// <param name="closeOnError">Should close with error?</param>
        public override void Close(bool closeOnError)
        {
            // The base close runs first, so the diff finishes with the self store before the side
            // store is torn down.
            base.Close(closeOnError);

            // The side store is torn down on both success and error closes.
            if (this.sideChunkStore != null)
            {
                this.sideChunkStore.TearDown();
            }
        }
    }
}
