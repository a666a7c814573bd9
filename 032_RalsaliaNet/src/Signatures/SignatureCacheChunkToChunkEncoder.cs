/*
 * Writes each supplied ChunkInfo straight to a cache stream through the base class, which handles
 * the header flag and closing.
 */
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.FileSystem;
using Ralsalia.Net.ChunkStore;

namespace Ralsalia.Net.Signatures
{
    /// <summary>
    /// Encodes Chunkinfo objects to an output stream.
    /// </summary>
    public class SignatureCacheChunkToChunkEncoder : SignatureCacheEncoderBase
    {
        public SignatureCacheChunkToChunkEncoder(IFileStream outputStream)
            : base(outputStream)
        {
        }
        
        /// <summary>
        /// Does nothing after disposal, when the stream is null.
        /// </summary>
        public void ProcessChunk(ChunkInfo info)
        {
            if (outputStream != null)
            {
                WriteChunk(info);
            }
        }
    }
}
