using System.Collections.Generic;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Server.Common.FileSystem.OperationsWrapper;

namespace Ralsalia.Server.Common.FileSystem
{
    /// <summary>
    /// A file system kept outside the repository (such as a cache folder) whose every operation
    /// runs through an operations wrapper, which reports its storage errors.
    /// </summary>
    public class ErrorHandlingRemoteFileSystem : FileSystemCommonBase
    {
        private readonly IFileSystem fileSystem;
        private readonly IFileSystemOperationsWrapper wrapper;

        public ErrorHandlingRemoteFileSystem(IFileSystem fileSystem, IFileSystemOperationsWrapper wrapper)
        {
            this.fileSystem = fileSystem;
            this.wrapper = wrapper;
        }

        public override FileSystemId Id
        {
            get { return fileSystem.Id; }
        }

        public override IFileStream OpenFile(FileProperties properties, FileMode openMode, FileAccess accessMask, FileShare shareMode, FileStreamFlags flags)
        {
            return wrapper.Wrap(() => fileSystem.OpenFile(properties, openMode, accessMask, shareMode, flags));
        }

        public override void MoveFile(FileProperties srcProperties, string dstPath)
        {
            wrapper.Wrap(() => fileSystem.MoveFile(srcProperties, dstPath));
        }

        public override void MoveDir(string srcPath, string dstPath)
        {
            wrapper.Wrap(() => fileSystem.MoveDir(srcPath, dstPath));
        }

        public override void CopyFile(FileProperties properties, string dstPath)
        {
            wrapper.Wrap(() => fileSystem.CopyFile(properties, dstPath));
        }

        public override bool DeleteFile(FileProperties properties)
        {
            return wrapper.Wrap(() => fileSystem.DeleteFile(properties));
        }

        public override void DeleteDir(FileProperties properties, bool recursive)
        {
            wrapper.Wrap(() => fileSystem.DeleteDir(properties, recursive));
        }

        public override IFileStream OpenExistingFile(FileProperties properties, FileAccess access)
        {
            return wrapper.Wrap(() => fileSystem.OpenExistingFile(properties, access));
        }

        public override void CreateDirectory(FileProperties properties)
        {
            wrapper.Wrap(() => fileSystem.CreateDirectory(properties));
        }

        public override List<string> ListFiles(string dirPath)
        {
            return wrapper.Wrap(() => fileSystem.ListFiles(dirPath));
        }

        public override List<string> ListDirectories(string dirPath)
        {
            return wrapper.Wrap(() => fileSystem.ListDirectories(dirPath));
        }

        public override IEnumerable<FileEntryInfo> EnumerateDirectoryContents(string dirPath)
        {
            return wrapper.Wrap(() => fileSystem.EnumerateDirectoryContents(dirPath));
        }

        public override List<string> EnumerateStreams(FileProperties properties)
        {
            return wrapper.Wrap(() => fileSystem.EnumerateStreams(properties));
        }

        public override bool Exists(FileProperties properties)
        {
            return wrapper.Wrap(() => fileSystem.Exists(properties));
        }

        public override bool IsDir(string dirPath)
        {
            return wrapper.Wrap(() => fileSystem.IsDir(dirPath));
        }

        public override long GetFileSize(FileProperties properties)
        {
            return wrapper.Wrap(() => fileSystem.GetFileSize(properties));
        }

        public override void SetFileSize(FileProperties properties, long fileSize)
        {
            wrapper.Wrap(() => fileSystem.SetFileSize(properties, fileSize));
        }

        public override FileTimes GetFileTimes(FileProperties properties)
        {
            return wrapper.Wrap(() => fileSystem.GetFileTimes(properties));
        }

        public override MetaData GetMetadata(FileProperties properties)
        {
            return wrapper.Wrap(() => fileSystem.GetMetadata(properties));
        }

        public override void SetMetadata(FileProperties properties, MetaData metaData)
        {
            wrapper.Wrap(() => fileSystem.SetMetadata(properties, metaData));
        }
    }
}
