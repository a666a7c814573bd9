using Ralsalia.Common.Signatures;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.DataStructures;

namespace Ralsalia.Net.ChunkStore
{
    /// <summary>
    /// Implements a chunk encoder (to be used by a transport).
    /// It encodes a list of chunk infos (header), followed by the chunk data itself.
    /// </summary>
    public interface IChunkInfoEncoder
    {
        /// <summary>
        /// Returns a status because the header may be produced asynchronously; callback is the
        /// completion path when it is not ready at once.
        /// </summary>
        AsyncStatus GetNextEncodedHeader(AsyncChunkEncoderResult callback, out byte[] buffer, out bool hasData);
        
        /// <summary>
        /// Called after the header so the chunk data follows the chunk list on the transport.
        /// </summary>
        void GetNextEncodedData(AsyncDataExtract callback);
    }
}
