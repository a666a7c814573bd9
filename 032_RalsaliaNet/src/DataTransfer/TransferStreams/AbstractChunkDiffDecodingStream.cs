/*
 * Decodes each incoming diff buffer into chunks and writes them to a destination stream, acting as
 * a write-only transfer stream. Subclasses supply the decoder for a buffer and decide how each
 * decoded chunk is written. BeginWrite drains the decoder synchronously and then reports success
 * through a queued work item. Close tears down the chunk store, while metadata, hints and
 * signature checks go to the destination stream.
 */
using System;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;
using Ralsalia.Common;
using Ralsalia.Net.ChunkStore;

namespace Ralsalia.Net.DataTransfer.TransferStreams
{
    public abstract class AbstractChunkDiffDecodingStream : ITransferStream
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(AbstractChunkDiffDecodingStream));

        private readonly TransferStreamInfo info;
        private readonly IChunkStore chunkStore;
        protected readonly IFileStream dstStream;

        #region Abstract methods

        protected abstract ChunkDiffDecoder GetDecoder(byte[] diff);

        protected abstract void WriteChunk(Chunk nextChunk);

        #endregion

        protected AbstractChunkDiffDecodingStream(IChunkStore chunkStore, IFileStream dstStream, TransferStreamInfo info)
        {
            this.chunkStore = chunkStore;
            this.dstStream = dstStream;
            this.info = info;
        }

        #region ITransferStream Members

        public void BeginRead(byte[] buffer, TransferStreamReadCallback onReadComplete)
        {
            // Reading is rejected, because this stream only takes diff data through BeginWrite.
            throw new InvalidOperationException();
        }

        public virtual void BeginWrite(byte[] buffer, TransferStreamWriteCallback onWriteComplete)
        {
            ChunkDiffDecoder decoder = GetDecoder(buffer);

            Chunk nextChunk;
            // Decoding runs on the caller's thread until the decoder yields null. An exception
            // from decoding or writing propagates out of BeginWrite, and the completion callback
            // is then not queued.
            while ((nextChunk = decoder.GetNextChunk()) != null)
            {
                WriteChunk(nextChunk);
            }

            // The completion callback is queued rather than invoked inline, so it does not run on
            // the caller's stack.
            ThreadUtils.QueueWorkItem(() => onWriteComplete(IoStatus.Success));
        }

        public void SetMetadata(MetaData metaData)
        {
            dstStream.SetMetadata(metaData);
        }

        public virtual void Close(bool closeOnError)
        {
            if (chunkStore != null)
            {
                chunkStore.TearDown();
            }
        }

        public void Close(bool closeOnError, Action<IoStatus> onCloseComplete)
        {
            this.Close(closeOnError);
            // The callback runs only if Close returns without throwing, and it reports success in
            // that case.
            onCloseComplete(IoStatus.Success);
        }

        public virtual void ValidateSignature()
        {
            // The destination stream's computed signature is compared with the expected one in
            // info.
            TransferStreamUtils.ValidateSignature(dstStream.Signature, info, logger);
        }

        public FileStreamFlags GetHints()
        {
            return dstStream.GetHints();
        }

        public TransferStreamInfo Info
        {
            get { return info; }
        }

        #endregion
    }
}
