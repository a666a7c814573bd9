/*
 * Declares the reading side of a file system: opening a file for reading or fetching its metadata.
 */
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.FileSystem
{
    public interface IFileOpener
    {
        FileSystemId Id { get; }
        IFileStream OpenFileRead(FileProperties properties);
        MetaData GetMetadata(FileProperties properties);
    }
}
