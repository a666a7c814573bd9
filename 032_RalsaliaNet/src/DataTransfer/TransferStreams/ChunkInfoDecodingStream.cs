/*
 * A write-only receiving stream that turns encoded blocks back into chunk infos. Each BeginWrite
 * feeds its buffer to one decoder that lives as long as the stream, passes every chunk info the
 * decoder can now yield to the subclass's ProcessChunk, and then leaves the subclass to finish the
 * write through CompleteWrite. Reading is not supported.
 */
namespace Ralsalia.Net.DataTransfer.TransferStreams
{
    using System;
    using Ralsalia.Common.ChunkStore;
    using Ralsalia.Common.FileSystem;
    using Ralsalia.Net.ChunkStore;

    /// <summary>
    /// A stream which decodes an encoded chunk-info encoding stream
    /// by the processing each chunk.
    /// </summary>
    public abstract class ChunkInfoDecodingStream : ITransferStream
    {
        /// <summary>
        /// A single decoder is shared by every BeginWrite call, so its state carries over from one
        /// supplied block to the next.
        /// </summary>
        private readonly ChunkInfoDecoder decoder;

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        /// <param name="info"></param>
        protected ChunkInfoDecodingStream(TransferStreamInfo info)
        {
            this.Info = info;
            this.decoder = new ChunkInfoDecoder();
        }

        /// <summary>
        /// Process a chunk info - must be overriden.
        /// </summary>
        /// <param name="chunkInfo"></param>
        protected abstract void ProcessChunk(ChunkInfo chunkInfo);

        /// <summary>
        /// Called once per BeginWrite, after every chunk info decodable from that block has been
        /// processed; the subclass is responsible for invoking onWriteComplete.
        /// </summary>
        protected abstract void CompleteWrite(TransferStreamWriteCallback onWriteComplete);

        public void BeginRead(byte[] buffer, TransferStreamReadCallback onReadComplete)
        {
            throw new NotImplementedException();
        }

        public void BeginWrite(byte[] buffer, TransferStreamWriteCallback onWriteComplete)
        {
            this.decoder.SupplyBlock(buffer);
            ChunkInfo nextChunkInfo = this.decoder.GetNextChunkInfo();
            // Drains the decoder until it returns null, so all chunk infos available for this
            // block are processed before the write completes.
            while (nextChunkInfo != null)
            {
                var chunkInfo = nextChunkInfo;
                this.ProcessChunk(chunkInfo);
                nextChunkInfo = this.decoder.GetNextChunkInfo();
            }
            this.CompleteWrite(onWriteComplete);
        }

        public abstract void SetMetadata(MetaData metaData);

        public abstract void Close(bool closeOnError);

        /// <summary>
        /// Closes synchronously and then reports Success even when closeOnError is true; an
        /// exception thrown by Close propagates to the caller and onCloseComplete is not invoked.
        /// </summary>
        public virtual void Close(bool closeOnError, Action<IoStatus> onCloseComplete)
        {
            this.Close(closeOnError);
            onCloseComplete(IoStatus.Success);
        }

        public abstract void ValidateSignature();

        public TransferStreamInfo Info { get; private set; }

        public abstract FileStreamFlags GetHints();
    }
}
