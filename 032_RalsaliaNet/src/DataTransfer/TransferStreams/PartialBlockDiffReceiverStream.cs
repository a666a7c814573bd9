/*
 * Receives a partial block diff. It strips a 16-byte source signature from the first buffer,
 * checks it against the local original's signature, and forwards the rest to a decoding stream
 * chosen from the hints. Miss-only files, meaning diff-file but not diff-base, use the miss-only
 * decoder and tear down the chunk store at once. Other files use the full decoder, with block
 * validation when ShouldVerify holds. Close closes the inner stream, validates and tears down the
 * chunk cacher, and closes the destination; an error close also clears the destination signature
 * and adds Gen2NonSis.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.ChunkStore;
using Ralsalia.Net.Signatures;

namespace Ralsalia.Net.DataTransfer.TransferStreams
{
    public class PartialBlockDiffReceiverStream : ITransferStream
    {
        /// <summary>
        /// Must equal the sender's prefix size, because the sender writes exactly this many
        /// signature bytes before the diff data.
        /// </summary>
        private const int SignatureByteCount = 16;

        private readonly Signature originalSignature;
        private readonly IFileStream dstStream;
        private readonly IChunkCacher chunkCacher;
        private readonly ITransferStream innerStream;
        /// <summary>
        /// Null until the first buffer arrives, so HasValue tells whether the signature prefix has
        /// been consumed yet.
        /// </summary>
        private Signature? sourceSignature;
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(PartialBlockDiffReceiverStream));

        public PartialBlockDiffReceiverStream(IEnumerable<ChunkInfo> originalChunks, IChunkStore chunkStore, Signature originalSignature, IFileStream dstStream, IChunkCacher chunkCacher, TransferStreamInfo info, FileStreamFlags hints)
        {
            this.originalSignature = originalSignature;
            this.dstStream = dstStream;
            this.chunkCacher = chunkCacher;
            this.sourceSignature = null;

            // Example: hints with IsDiffFile true and IsDiffBase false choose this path, and both
            // true choose the full decoder below.
            if (IsMissOnlyFile(hints))
            {
                this.innerStream = new PartialDiffMissOnlyDecodingStream(originalChunks, dstStream, chunkCacher, info);

                // Miss-only doesn't need original data.
                chunkStore.TearDown();

                return;
            }

            bool shouldVerify = ShouldVerify(info, hints);
            this.innerStream = new PartialDiffDecodingStream(originalChunks, chunkStore, dstStream, chunkCacher, info, shouldVerify);
        }

        #region ITransferStream Members

        public void BeginRead(byte[] buffer, TransferStreamReadCallback onReadComplete)
        {
            throw new NotSupportedException();
        }

        public virtual void BeginWrite(byte[] buffer, TransferStreamWriteCallback onWriteComplete)
        {
            byte[] reducedBuffer = buffer;
            // Only the first buffer carries the signature prefix. Later buffers are forwarded
            // unchanged.
            if (!this.sourceSignature.HasValue)
            {
                this.sourceSignature = ReadSourceSignature(buffer, out reducedBuffer);
                // An empty sender signature only logs a warning and skips the check. Any other
                // mismatch throws before any data of this buffer reaches the inner stream.
                if (this.sourceSignature.Equals(Signature.EmptySignature))
                {
                    logger.WarnFormat("Unable to verify partial diff - empty source signature has been provided");
                }
                else if (!this.sourceSignature.Equals(this.originalSignature))
                {
                    throw new PartialDiffMismatchException(Info.ToString(), Info.Name, originalSignature, this.sourceSignature.Value, Info.Size);
                }
            }

            this.innerStream.BeginWrite(reducedBuffer, onWriteComplete);
        }

        public void SetMetadata(MetaData metaData)
        {
            this.innerStream.SetMetadata(metaData);
        }

        public virtual void Close(bool closeOnError)
        {
            // The inner stream is closed before the cacher is validated, so every chunk has been
            // added to the cacher first.
            try
            {
                this.innerStream.Close(closeOnError);

                // Validate could walk a block signature file (upon on-demand use) - our blocks might still be needed
                this.chunkCacher.Validate();
            }
            finally
            {
                // Cleanup runs even if the inner close or cacher validation throws, so the cacher
                // is torn down and the destination closed either way.
                SafeCleanup(closeOnError);
            }
        }

        public void Close(bool closeOnError, Action<IoStatus> onCloseComplete)
        {
            try
            {
                Close(closeOnError);
            }
            finally
            {
                // The callback always receives success, even when Close throws; the exception
                // still propagates after the callback returns.
                onCloseComplete(IoStatus.Success);
            }
        }

        /// <summary>
        /// The order is cacher teardown first, then the non-SIS marking on an error close, and the
        /// destination close last. Only the first two steps swallow their own exceptions.
        /// </summary>
        private void SafeCleanup(bool closeOnError)
        {
            SafeCacherTearDown();
            if (closeOnError)
            {
                SafeSetNonSis();
            }

            this.dstStream.Close();
        }

        private void SafeCacherTearDown()
        {
            try
            {
                // Teardown errors are logged and swallowed so that the destination stream still
                // gets closed.
                this.chunkCacher.TearDown();
            }
            catch (Exception e)
            {
                logger.DebugFormat("Error during ChunkCacher teardown on '{0}': {1}", this.dstStream.Path, e.Message);
            }
        }

        private void SafeSetNonSis()
        {
            try 
            {
                // On an error close the file loses its signature, and Gen2NonSis is ORed into the
                // existing hints, so the other flags are kept.
                this.dstStream.SetSignature(Signature.EmptySignature);
                var oldFlags = dstStream.GetHints();
                this.dstStream.SetHints(oldFlags | FileStreamFlags.Gen2NonSis);
            } 
            catch (Exception e)
            {
            logger.DebugFormat("Error setting NonSis hint for '{0}': {1}", this.dstStream.Path, e.Message);
            }
        }

        public void ValidateSignature()
        {
            this.innerStream.ValidateSignature();
        }

        public FileStreamFlags GetHints()
        {
            return this.innerStream.GetHints();
        }

        public TransferStreamInfo Info
        {
            get { return this.innerStream.Info; }
        }

        #endregion

        private static bool ShouldVerify(TransferStreamInfo info, FileStreamFlags hints)
        {
            // Only diff files or diff bases are verified. Anything else is written without block
            // checks.
            if (!FileStreamUtils.IsDiffFile(hints) && !FileStreamUtils.IsDiffBase(hints))
            {
                return false;
            }

            IList<BlockInfo> blockSignatures = info.BlockSignatures;
            // Both a null list and an empty list disable verification, with a warning.
            if (blockSignatures == null || blockSignatures.Count == 0)
            {
                logger.WarnFormat("Stream {0} should be a diff-file ({1}), but it can't be validated since there are no fixed-block signatures", info, hints);
                return false;
            }

            return true;
        }

        private static bool IsMissOnlyFile(FileStreamFlags hints)
        {
            return FileStreamUtils.IsDiffFile(hints) && !FileStreamUtils.IsDiffBase(hints);
        }

        private Signature ReadSourceSignature(byte[] buffer, out byte[] reducedBuffer)
        {
            // Example: a 4096-byte buffer yields a signature from bytes 0 to 15 and a 4080-byte
            // payload. A buffer shorter than 16 bytes gives a negative array size and throws.
            reducedBuffer = new byte[buffer.Length - SignatureByteCount];
            Array.Copy(buffer, SignatureByteCount, reducedBuffer, 0, reducedBuffer.Length);
            return Signature.FromByteArray(buffer, 0);
        }
    }
}
