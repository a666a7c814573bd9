namespace Ralsalia.Net.DataTransfer.TransferStreams
{
    using System.Collections.Generic;
    using Ralsalia.Common.ChunkStore;
    using Ralsalia.Common.FileSystem;
    using Ralsalia.Net.ChunkStore;

    /// <summary>
    /// This class represents an encoding stream which segments the WRITTEN blocks 
    /// in an encoded way, and the server needs to decode this stream with the 
    /// diff decoding stream file.
    /// </summary>
    public class ChunkDiffEncodingStream : AbstractChunkEncodingStream
    {
        private readonly IEnumerator<ChunkInfo> diffCursor;

        private readonly IFileStream dstDataStream;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="diffCursor">An ordered list of chunk info to apply the diff from.</param>
        /// <param name="dstDataStream">The destination data stream (data can be actually transferred from here).</param>
        /// <param name="addZeroChunk">Whether to add a zero chunk upfront (this was used to optimize some space in
        /// other cases).</param>
        /// <param name="info">Additional info to be sent by the sender.</param>
        public ChunkDiffEncodingStream(IEnumerator<ChunkInfo> diffCursor, IFileStream dstDataStream, bool addZeroChunk,
            TransferStreamInfo info)
            : base(new ChunkDiffEncoder(diffCursor, dstDataStream, addZeroChunk), info)
        {
            this.diffCursor = diffCursor;
            this.dstDataStream = dstDataStream;
        }

        public override void Close(bool closeOnError)
        {
            try
            {
                // Disposes the diff enumerator and closes the file before the base encoder closes;
                // the finally still closes the base if either throws.
                this.diffCursor.Dispose();
                // This stream owns the file it reads chunk data from and closes it here.
                this.dstDataStream.Close();
            }
            finally
            {
                base.Close(closeOnError);
            }
        }
    }
}
