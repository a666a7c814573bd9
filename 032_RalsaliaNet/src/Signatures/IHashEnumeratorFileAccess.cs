/*
 * Exposes the file-system identity plus streams for opening or creating a cache and for opening
 * data files by path.
 */
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Net.Signatures
{
    public interface IHashEnumeratorFileAccess
    {
        FileSystemId FileSystemId { get; }
        IFileStream OpenCacheStream();
        IFileStream OpenDataStream(string path);
        IFileStream CreateCacheStream();
    }
}
