namespace Ralsalia.Net.DataTransfer.TransferStreams
{
    using System.Collections.Generic;
    using Ralsalia.Common;
    using Ralsalia.Common.ChunkStore;
    using Ralsalia.Common.FileSystem;
    using Ralsalia.Common.SerializedObjects;

    /// <summary>
    /// A stream which handles requesting signature of a file
    /// </summary>
    public class SignatureResponseStream : ChunkInfoDecodingStream
    {
        /// <summary>
        /// The chunk info list
        /// </summary>
        private readonly List<ChunkInfo> chunkInfos = new List<ChunkInfo>();

        /// <summary>
        /// Initializes a new instance of the SignatureResponseStream class.
        /// </summary>
        /// <param name="info">The stream info object</param>
        public SignatureResponseStream(TransferStreamInfo info)
            : base(info)
        {
        }

        /// <summary>
        /// Gets the response information
        /// </summary>
        public List<ChunkInfo> ResponseInfo
        {
            // The live list is returned rather than a copy, so callers see chunks added later and
            // can change the list.
            get { return this.chunkInfos; }
        }

        /// <summary>
        /// Pushes a chunk info for processing
        /// </summary>
        /// <param name="chunkInfo">The chunk info</param>
        protected override void ProcessChunk(ChunkInfo chunkInfo)
        {
            // Chunk infos are kept in the order they arrive, and duplicates are kept as well.
            this.chunkInfos.Add(chunkInfo);
        }

        /// <summary>
        /// Completes the write
        /// </summary>
        /// <param name="onWriteComplete">The completion callback</param>
        protected override void CompleteWrite(TransferStreamWriteCallback onWriteComplete)
        {
            // Nothing is written anywhere, so every write completes at once with success.
            onWriteComplete(IoStatus.Success);
        }

        /// <summary>
        /// Closes the stream
        /// </summary>
        /// <param name="closeOnError">close with error?</param>
        public override void Close(bool closeOnError)
        {
        }

        /// <summary>
        /// The response holds chunk infos only: it has no metadata, signature or hints.
        /// </summary>
        public override void SetMetadata(MetaData metaData)
        {
        }

        public override void ValidateSignature()
        {
        }

        public override FileStreamFlags GetHints()
        {
            return FileStreamFlags.None;
        }
    }
}
