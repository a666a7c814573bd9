/*
 * Works like BlockDiffReceiverStream, except that when the last block is sent it may switch to a
 * verifying chunk-store decoding stream instead of the base one.
 */
using System;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.ChunkStore;
using Ralsalia.Net.Client;
using Ralsalia.Net.Signatures;

namespace Ralsalia.Net.DataTransfer.TransferStreams
{
    public class VerifiedBlockDiffReceiverStream : BlockDiffReceiverStreamBase
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(VerifiedBlockDiffReceiverStream));

        private readonly bool shouldCreateVerifiedStream;

        public VerifiedBlockDiffReceiverStream(IChunkStore chunkStore, IFileStream dstStream,
            IChunkCacher chunkCacher, TransferStreamInfo info, IXmitTarget xmitTarget, IChunkStoreCache chunkStoreCache,
            FileStreamFlags hints)
            : base(dstStream, chunkCacher, info, xmitTarget, chunkStoreCache)
        {
            // Decided once from the constructor's info and hints; ChangeActiveStream reads only
            // this flag.
            shouldCreateVerifiedStream = ShouldCreateVerifiedStream(info, hints);
            activeStream = new SignatureBasedDiffStream(chunkStore, dstStream, chunkCacher, info, this);
        }

        /// <summary>
        /// A verifying stream is used only when the flag is true, which also means
        /// Info.BlockSignatures is non-empty for the trace count. Otherwise the base switch runs.
        /// </summary>
        protected override void ChangeActiveStream()
        {
            if (shouldCreateVerifiedStream)
            {
                activeStream.Close(false);
                logger.TraceFormat("Creating BlockSignedFileStream with {0} blocks", Info.BlockSignatures.Count);
                activeStream = new VerifiedChunkStoreBasedChunkDiffDecodingStream(dstStream, ChunkCacher, Info, chunkStoreCache, false);
            }
            else
            {
                base.ChangeActiveStream();
            }
        }
    }
}
