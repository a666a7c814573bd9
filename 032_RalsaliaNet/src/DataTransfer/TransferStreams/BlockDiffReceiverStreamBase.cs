/*
 * Write-only transfer stream that forwards writes, metadata, hints and signature validation to
 * whichever inner stream is active. It is also the xmit target of that inner stream and passes
 * each call on to the outer xmitTarget. When a block marked last is sent, the active stream is
 * closed and replaced by a chunk-store decoding stream before the block is forwarded. Closing
 * closes the active stream and validates the chunk cacher, then tears down the cacher and closes
 * dstStream.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.ChunkStore;
using Ralsalia.Net.Client;
using Ralsalia.Net.Signatures;

namespace Ralsalia.Net.DataTransfer.TransferStreams
{
    public abstract class BlockDiffReceiverStreamBase : ITransferStream, IXmitTarget
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(BlockDiffReceiverStreamBase));

        protected readonly IFileStream dstStream;
        private readonly IChunkCacher chunkCacher;
        private readonly IXmitTarget xmitTarget;
        protected readonly IChunkStoreCache chunkStoreCache;

        /// <summary>
        /// Set by each subclass constructor and replaced in ChangeActiveStream.
        /// </summary>
        protected ITransferStream activeStream;

        protected BlockDiffReceiverStreamBase(
            IFileStream dstStream, 
            IChunkCacher chunkCacher, 
            TransferStreamInfo info, 
            IXmitTarget xmitTarget,
            IChunkStoreCache chunkStoreCache)
        {
            this.dstStream = dstStream;
            this.chunkCacher = chunkCacher;
            this.xmitTarget = xmitTarget;
            this.chunkStoreCache = chunkStoreCache;
            Info = info;
        }

        protected IChunkCacher ChunkCacher
        {
            get { return chunkCacher; }
        }

        public IChunkStoreCache GetChunkStoreCache()
        {
            return chunkStoreCache;
        }

        public void BeginRead(byte[] buffer, TransferStreamReadCallback onReadComplete)
        {
            throw new NotSupportedException();
        }

        public virtual void BeginWrite(byte[] buffer, TransferStreamWriteCallback onWriteComplete)
        {
            activeStream.BeginWrite(buffer, onWriteComplete);
        }

        public void SetMetadata(MetaData metaData)
        {
            activeStream.SetMetadata(metaData);
        }

        /// <summary>
        /// If the active stream's Close throws, Validate is skipped but the cleanup in finally
        /// still runs. On error, the destination is also given an empty signature and the NonSis
        /// hint.
        /// </summary>
        public virtual void Close(bool closeOnError)
        {
            try
            {
                activeStream.Close(closeOnError);
                chunkCacher.Validate();
            }
            finally
            {
                SafeCleanup(closeOnError);
            }
        }

        public void Close(bool closeOnError, Action<IoStatus> onCloseComplete)
        {
            Close(closeOnError);
            onCloseComplete(IoStatus.Success);
        }

        private void SafeCleanup(bool closeOnError)
        {
            SafeCacherTearDown();
            if (closeOnError)
            {
                SafeSetNonSis();
            }
            dstStream.Close();
        }
        /// <summary>
        /// Non-fatal teardown errors are logged at debug level and swallowed, so dstStream still
        /// gets closed.
        /// </summary>
        private void SafeCacherTearDown()
        {
            try
            {
                chunkCacher.TearDown();
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e))
                {
                    throw;
                }
                logger.DebugFormat("Error during ChunkCacher teardown on '{0}': {1}", dstStream.Path, e.Message);
            }
        }

        private void SafeSetNonSis()
        {
            // Any exception from setting the signature or the hints is logged at debug level and
            // not rethrown.
            try
            {
                dstStream.SetSignature(Signature.EmptySignature);
                // Adds NonSis to the existing hints instead of replacing them.
                dstStream.SetHints(dstStream.GetHints() | FileStreamFlags.NonSis);
            }
            catch (Exception e)
            {
                logger.DebugFormat("Error setting NonSis hint for '{0}': {1}", dstStream.Path, e.Message);
            }
        }

        public void ValidateSignature()
        {
            activeStream.ValidateSignature();
        }

        public FileStreamFlags GetHints()
        {
            return activeStream.GetHints();
        }

        /// <summary>
        /// <see cref="IXmitTarget"/>
        /// </summary>
        public TransferStreamInfo Info { get; private set; }

        public void OpenStream(int streamId, TransferStreamInfo info, OnXmitBlockSent callback)
        {
            xmitTarget.OpenStream(streamId, info, callback);
        }

        public void XmitStreamBlock(int streamId, byte[] block, bool isLast, OnXmitBlockSent callback)
        {
            // The switch runs before the block is forwarded, so the replacement stream is already
            // active when xmitTarget receives the last block.
            if (isLast)
            {
                ChangeActiveStream();
            }

            xmitTarget.XmitStreamBlock(streamId, block, isLast, callback);
        }       
        
        public void XmitComplete(ServerError status, OnXmitBlockSent callback)
        {
            xmitTarget.XmitComplete(status, callback);
        }

        /// <summary>
        /// The old stream is first closed with closeOnError false. The new stream writes to the
        /// same dstStream with the same cacher, info and cache.
        /// </summary>
        protected virtual void ChangeActiveStream()
        {
            activeStream.Close(false);
            activeStream = new ChunkStoreBasedChunkDiffDecodingStream(dstStream, chunkCacher, Info, chunkStoreCache);
        }

        /// <summary>
        /// True only for streams hinted as a diff file or diff base that also carry at least one
        /// fixed-block signature. A diff-hinted stream without signatures logs a warning and yields
        /// false.
        /// </summary>
        protected static bool ShouldCreateVerifiedStream(TransferStreamInfo info, FileStreamFlags hints)
        {
            if (!FileStreamUtils.IsDiffFile(hints) && !FileStreamUtils.IsDiffBase(hints))
            {
                return false;
            }

            var blocks = info.BlockSignatures;
            if (blocks == null || blocks.Count == 0)
            {
                logger.WarnFormat(
                    "Stream {0} should be a diff-file ({1}), but it can't be validated since there are no fixed-block signatures",
                    info, hints);
                return false;
            }

            return true;
        }
    }
}
