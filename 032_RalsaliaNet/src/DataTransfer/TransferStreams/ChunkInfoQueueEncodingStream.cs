/*
 * Declares only a constructor, so all encoding behavior comes from AbstractChunkEncodingStream.
 */
using Ralsalia.Net.ChunkStore;

namespace Ralsalia.Net.DataTransfer.TransferStreams
{
    public class ChunkInfoQueueEncodingStream : AbstractChunkEncodingStream
    {
        /// <summary>
        /// Passes both arguments unchanged to the base constructor, with no checks of its own.
        /// </summary>
        public ChunkInfoQueueEncodingStream(IChunkInfoEncoder encoder, TransferStreamInfo info)
            : base(encoder, info)
        {
        }
    }
}
