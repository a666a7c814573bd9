/*
 * Sends a partial block diff by reading from a ChunkDiffEncodingStream over the diff chunks. The
 * first read is prefixed with the 16-byte original signature, which the receiving side strips and
 * compares with its own original. Writing, metadata and signature validation are not supported on
 * this side.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.DataTransfer.TransferStreams
{
    public class PartialBlockDiffSenderStream : ITransferStream
    {
        private const int SignatureByteCount = 16;

        private readonly IFileStream randomAccessStream;
        private readonly Signature originalSignature;
        private readonly ITransferStream innerStream;
        /// <summary>
        /// Stays true until the first read. Only that read carries the signature prefix.
        /// </summary>
        private bool shouldSendSignature;

        public PartialBlockDiffSenderStream(IEnumerable<ChunkInfo> diffChunks, IFileStream randomAccessStream, TransferStreamInfo info, Signature originalSignature)
        {
            this.randomAccessStream = randomAccessStream;
            this.originalSignature = originalSignature;
            Info = info;
            this.innerStream = new ChunkDiffEncodingStream(diffChunks.GetEnumerator(), randomAccessStream, true, info);
            this.shouldSendSignature = true;
        }

        public FileStreamFlags GetHints()
        {
            return FileStreamFlags.None; // Sender-side doesn't know (while it may actually be either diff-file or diff-base... who knows?)
        }

        public TransferStreamInfo Info { get; private set; }

        #region Read

        public void BeginRead(byte[] buffer, TransferStreamReadCallback onReadComplete)
        {
            if (!this.shouldSendSignature)
            {
                innerStream.BeginRead(buffer, onReadComplete);
            }
            else
            {
                // The signature goes into the start of the caller's buffer, and the flag is
                // cleared before the inner read starts, so later reads pass straight through.
                WriteSignatureBytes(buffer, this.originalSignature);
                this.shouldSendSignature = false;
                // Example: a 4096-byte caller buffer makes the inner stream read into a 4080-byte
                // array. Its bytes are then copied back at offset 16 and reported as byteCount +
                // 16.
                byte[] reducedBuffer = new byte[buffer.Length - SignatureByteCount];
                innerStream.BeginRead(
                    reducedBuffer,
                    (status, byteCount, isLast) => OnReducedReadComplete(status, buffer, reducedBuffer, byteCount, isLast, onReadComplete));
            }
        }

        #endregion

        #region Write

        public void BeginWrite(byte[] buffer, TransferStreamWriteCallback onWriteComplete)
        {
            throw new NotSupportedException();
        }

        public void SetMetadata(MetaData metaData)
        {
            throw new NotSupportedException();
        }

        public void Close(bool closeOnError)
        {
            // We assume that this wasn't checked out for write. Locking is required since we might have been cloned from a master file.
            lock (this.randomAccessStream)
            {
                this.innerStream.Close(closeOnError);
            }
        }

        public void Close(bool closeOnError, Action<IoStatus> onCloseComplete)
        {
            Close(closeOnError);
            onCloseComplete(IoStatus.Success);
        }

        public void ValidateSignature()
        {
            throw new NotSupportedException();
        }

        private static void WriteSignatureBytes(byte[] buffer, Signature signature)
        {
            Array.Copy(signature.Bytes, buffer, SignatureByteCount);
        }

        private static void OnReducedReadComplete(IoStatus status, byte[] originalBuffer, byte[] reducedBuffer, int byteCount, bool isLast, TransferStreamReadCallback callback)
        {
            if (!status.IsSuccess)
            {
                // On failure zero bytes are reported, so the signature bytes already in the buffer
                // are not counted.
                callback(status, 0, isLast);
                return;
            }

            Array.Copy(reducedBuffer, 0, originalBuffer, SignatureByteCount, byteCount);
            callback(status, byteCount + SignatureByteCount, isLast);
        }

        #endregion
    }
}
