namespace Ralsalia.Net.DataTransfer.TransferStreams
{
    using System.Collections.Generic;
    using Ralsalia.Common.ChunkStore;
    using Ralsalia.Net.ChunkStore;

    /// <summary>
    /// This class converts an enumerator of chunk infos into an encoded format
    /// that is capable to be decoded by a ChunkInfoDecodingStream. In fact,
    /// this class represents transferring data as if all the chunks are zeroed.
    /// </summary>
    public class ChunkInfoZeroedEncodingStream : AbstractChunkEncodingStream
    {
        private readonly IEnumerator<ChunkInfo> cursor;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="cursor">An ordered list of chunk info.</param>
        /// <param name="info">Additional info to be sent by the sender.</param>
        public ChunkInfoZeroedEncodingStream(IEnumerator<ChunkInfo> cursor, TransferStreamInfo info)
            : base(new ChunkInfoEncoder(cursor, true), info)
        {
            // Kept only so Close can dispose it; the encoder reads from the same enumerator.
            this.cursor = cursor;
        }

        public override void Close(bool closeOnError)
        {
            try
            {
                // In try/finally so the base stream still closes if disposing the enumerator
                // throws.
                this.cursor.Dispose();
            }
            finally
            {
                base.Close(closeOnError);
            }
        }
    }
}
