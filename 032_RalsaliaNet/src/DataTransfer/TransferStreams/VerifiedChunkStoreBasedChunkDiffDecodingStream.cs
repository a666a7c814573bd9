namespace Ralsalia.Net.DataTransfer.TransferStreams
{
    using Ralsalia.Common.Exceptions;
    using Ralsalia.Common.FileSystem;
    using Ralsalia.Net.ChunkStore;
    using Ralsalia.Net.Signatures;

    /// <summary>
    /// A stream which decodes an encoded diff-stream based on changes we make
    /// to the dst stream on each block, and also validates the checksum of the resulting file.
    /// </summary>
    public class VerifiedChunkStoreBasedChunkDiffDecodingStream : ChunkStoreBasedChunkDiffDecodingStream
    {
        /// <summary>
        /// Kept from Close and thrown later by ValidateSignature, so Close itself never throws a
        /// validation error.
        /// </summary>
        private ValidationException validationException;

        /// <summary>
        /// Creates an instance.
        /// </summary>
        /// <param name="dstStream">The destination stream to be diff-ed into, it will be validated at the end of the diff.</param>
        /// <param name="chunkCacher">Trusted chunk cacher.</param>
        /// <param name="info">Info of the stream.</param>
        /// <param name="validateAll">Whether to validate the entire file (true) or the file from its current offset (false).</param>
        /// <param name="chunkStoreCache"></param>
        public VerifiedChunkStoreBasedChunkDiffDecodingStream(IFileStream dstStream, IChunkCacher chunkCacher,
            TransferStreamInfo info, IChunkStoreCache chunkStoreCache, bool validateAll)
            : base(
                new BlockSignedFileStream(dstStream, info.Name, info.BlockSignatures, validateAll),
                chunkCacher, info, chunkStoreCache)
        {
        }

        public override void Close(bool closeOnError)
        {
            try
            {
                // Validate signature before proceeding.
                var verStream = (BlockSignedFileStream) this.dstStream;
                // Validation runs before base.Close, while the wrapped stream is still open.
                try
                {
                    // After an error close the file may be partial, so it is not validated.
                    if (!closeOnError)
                    {
                        verStream.Validate();
                    }
                    else
                    {
                        logger.DebugFormat(
                            "Not going to validate signature of diff-file, since it has been closed-on-error, info: {0}",
                            this.Info);
                    }
                }
                catch (ValidationException exception)
                {
                    this.validationException = exception;
                    logger.InfoFormat("Validation has failed for '{0}' - info: {1}, and will be reported later",
                        this.Info,
                        exception.Message);
                }
            }
            finally
            {
                // In finally, so the base stream is closed even if validation throws something
                // other than ValidationException.
                base.Close(closeOnError);
            }
        }

        public override void ValidateSignature()
        {
            if (this.validationException != null)
            {
                // Rethrows the same exception object caught during Close.
                throw this.validationException;
            }
        }
    }
}
