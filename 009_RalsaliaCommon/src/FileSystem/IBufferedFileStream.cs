/*
 * Extends IFileStream with GetBuffer, which exposes a byte array behind the stream.
 */
namespace Ralsalia.Common.FileSystem
{
    public interface IBufferedFileStream : IFileStream
    {
        byte[] GetBuffer();
    }
}
