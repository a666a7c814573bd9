/*
 * Combines IFileCreator and IReadOnlyFileSystem into one read-write file system. It adds
 * FileMode-based opening, moving and deleting of files and directories, and resizing.
 */
using System.IO;

namespace Ralsalia.Common.FileSystem
{
    public interface IFileSystem : IFileCreator, IReadOnlyFileSystem
    {
        /// <summary>
        /// The one Id of both the creating and the opening side.
        /// </summary>
        new FileSystemId Id { get; }

        /// <summary>
        /// The overloads add FileShare and then FileStreamFlags, mirroring the FileMode, FileAccess
        /// and FileShare arguments of System.IO.
        /// </summary>
        IFileStream OpenFile(FileProperties properties, FileMode openMode, FileAccess accessMask);
        IFileStream OpenFile(FileProperties properties, FileMode openMode, FileAccess accessMask, FileShare shareMode);

        IFileStream OpenFile(FileProperties properties, FileMode openMode, FileAccess accessMask, FileShare shareMode, 
                             FileStreamFlags flags);

        void MoveFile(FileProperties srcProperties, string dstPath);
        void MoveDir(string srcPath, string dstPath);
        /// <summary>
        /// Returns a bool, unlike DeleteDir, which returns nothing.
        /// </summary>
        bool DeleteFile(FileProperties properties);
        void DeleteDir(FileProperties properties, bool recursive);
        void SetFileSize(FileProperties properties, long fileSize);
    }
}
