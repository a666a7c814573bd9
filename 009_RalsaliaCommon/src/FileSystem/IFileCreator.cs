/*
 * Declares the writing side of a file system identified by Id. It creates files and directories,
 * copies a file or only its metadata to a destination path, sets metadata, and reopens an existing
 * file with a chosen FileAccess.
 */
using System.IO;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.FileSystem
{
    public interface IFileCreator
    {
        FileSystemId Id { get; }

        IFileStream CreateFile(FileProperties properties);
        /// <summary>
        /// Same as the overload above, with FileStreamFlags to shape how the stream behaves.
        /// </summary>
        IFileStream CreateFile(FileProperties properties, FileStreamFlags flags);

        void CreateDirectory(FileProperties properties);

        void CopyFile(FileProperties properties, string dstPath);
        void CopyMetaData(FileProperties srcProperties, string dstPath);

        void SetMetadata(FileProperties properties, MetaData metaData);

        IFileStream OpenExistingFile(FileProperties properties, FileAccess access);
    }
}
