/*
 * Shared base for the cache encoders. It owns the output stream, marks the file invalid when
 * writing starts and valid on completion, and flushes and closes the stream on Dispose. Derived
 * classes append records after the one-byte header. Callers must call CompleteStream before
 * Dispose, or the header keeps its invalid value.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Net.ChunkStore;

namespace Ralsalia.Net.Signatures
{
    /// <summary>
    /// Base class for types that write BlockInfo objects to an output stream.
    /// </summary>
    public abstract class SignatureCacheEncoderBase : IDisposable
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(SignatureCacheEncoderBase));
        /// <summary>
        /// The first byte of every cache file is 1 after CompleteStream and 0 from construction
        /// until then.
        /// </summary>
        protected static readonly byte[] ValidSignatureHeader = new byte[] { 1 };
        protected static readonly byte[] InvalidSignatureHeader = new byte[] { 0 };
        protected const int ChunkInfoFlushRatio = 1000;

        protected IFileStream outputStream;
        private bool disposed;

        protected SignatureCacheEncoderBase(IFileStream fileStream)
        {
            disposed = false;
            outputStream = fileStream;
            InvalidateOutputStream();
        }

        /// <summary>
        /// A non-fatal creation error leaves the stream null. Every later write, CompleteStream and
        /// Dispose then does nothing, so encoding continues without a cache.
        /// </summary>
        protected SignatureCacheEncoderBase(IReadWriteStreamDepository cacheStorage, string path)
        {
            disposed = false;
            try
            {
                outputStream = cacheStorage.CreateFile(path);
            }
            catch (Exception ex)
            {
                ExceptionUtils.ReThrowExceptionIfFatal(ex);
                outputStream = null;
            }

            if (outputStream != null)
            {
                InvalidateOutputStream();
            }
        }
        
        /// <summary>
        /// Writes the invalid signature flag to the stream
        /// </summary>
        private void InvalidateOutputStream()
        {
            // The flag is flushed at once so the invalid marker is written out before any records
            // follow.
            FileStreamHelper.Write(outputStream, InvalidSignatureHeader);
            outputStream.Flush();
        }

        public virtual void CompleteStream()
        {
            if (outputStream != null)
            {
                // Only the first byte is overwritten; the records already written after it remain
                // in place.
                outputStream.Seek(0);
                outputStream.Flush();
                FileStreamHelper.Write(outputStream, ValidSignatureHeader);
            }
        }

        public void Dispose()
        {
            // Repeated calls are harmless, because after the first one the stream is null and the
            // disposed flag is set.
            if (!disposed && outputStream != null)
            {
                FlushAndClose();
            }
        }

        private void FlushAndClose()
        {
            // A flush failure is logged and rethrown, but the finally block still closes the
            // stream.
            try
            {
                outputStream.Flush();
            }
            catch (Exception ex)
            {
                logger.Error(string.Format("Flushing file {0} failed due to exception.", outputStream.Path), ex);
                throw;
            }
            finally
            {
                CloseUnderlyingStream();
            }
        }

        private void CloseUnderlyingStream()
        {
            try
            {
                outputStream.Dispose();
            }
            finally
            {
               // These are set even if Dispose throws, so the stream is never closed twice.
               disposed = true;
               outputStream = null;
            }
        }

        protected void WriteChunk(ChunkInfo chunk)
        {
            if (outputStream != null)
            {
                FileStreamHelper.Write(outputStream, ChunkInfoEncoder.EncodeChunk(chunk));
            }
        }
    }
}
