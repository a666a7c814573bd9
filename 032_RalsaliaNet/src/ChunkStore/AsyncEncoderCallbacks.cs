using Ralsalia.Common.FileSystem;

namespace Ralsalia.Net.ChunkStore
{
    /// <summary>
    /// Completes an encoded header that was not ready at once; hasData tells that the chunk's data
    /// follows it, to be fetched with GetNextEncodedData.
    /// </summary>
    public delegate void AsyncChunkEncoderResult(byte[] header, bool hasData);

    /// <summary>
    /// Delivers encoded data; a null buffer means there is nothing more.
    /// </summary>
    public delegate void AsyncDataExtract(IoStatus status, byte[] data);
}
