/*
 * Subclass of FileSystemCommonBase that keeps a reference to another IFileSystem passed in at
 * construction. Every overridden member throws NotImplementedException when called, so a call
 * through this type raises that exception before the stored file system is involved. This covers
 * opening, moving, copying and deleting, size and existence checks, times, metadata, listing and
 * enumeration, and the Id getter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Server.Common.Volumes.ThrowingFileSystem
{
    public class RandomlyThrowingFileSystem : FileSystemCommonBase
    {
        private readonly IFileSystem baseFileSystem;

        /// <summary>
        /// Stores the given file system as passed, with no null check.
        /// </summary>
        public RandomlyThrowingFileSystem(IFileSystem baseFileSystem)
        {
            this.baseFileSystem = baseFileSystem;
        }

        public override IFileStream OpenFile(FileProperties properties, FileMode openMode, FileAccess accessMask, FileShare shareMode, FileStreamFlags flags)
        {
            throw new NotImplementedException();
        }

        public override void MoveFile(FileProperties srcProperties, string dstPath)
        {
            throw new NotImplementedException();
        }

        public override void MoveDir(string srcPath, string dstPath)
        {
            throw new NotImplementedException();
        }

        public override bool DeleteFile(FileProperties properties)
        {
            throw new NotImplementedException();
        }

        public override void DeleteDir(FileProperties properties, bool recursive)
        {
            throw new NotImplementedException();
        }

        public override void SetFileSize(FileProperties properties, long fileSize)
        {
            throw new NotImplementedException();
        }

        public override bool Exists(FileProperties properties)
        {
            throw new NotImplementedException();
        }

        public override bool IsDir(string dirPath)
        {
            throw new NotImplementedException();
        }

        public override FileTimes GetFileTimes(FileProperties properties)
        {
            throw new NotImplementedException();
        }

        public override MetaData GetMetadata(FileProperties properties)
        {
            throw new NotImplementedException();
        }

        public override void SetMetadata(FileProperties properties, MetaData metaData)
        {
            throw new NotImplementedException();
        }

        public override IFileStream OpenExistingFile(FileProperties properties, FileAccess access)
        {
            throw new NotImplementedException();
        }

        public override void CreateDirectory(FileProperties properties)
        {
            throw new NotImplementedException();
        }

        public override void CopyFile(FileProperties properties, string dstPath)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The Id getter throws as well, so even reading the identifier of this file system raises
        /// NotImplementedException.
        /// </summary>
        public override FileSystemId Id
        {
            get { throw new NotImplementedException(); }
        }

        public override long GetFileSize(FileProperties properties)
        {
            throw new NotImplementedException();
        }

        public override List<string> ListFiles(string dirPath)
        {
            throw new NotImplementedException();
        }

        public override List<string> ListDirectories(string dirPath)
        {
            throw new NotImplementedException();
        }

        public override IEnumerable<FileEntryInfo> EnumerateDirectoryContents(string dirPath)
        {
            throw new NotImplementedException();
        }

        public override List<string> EnumerateStreams(FileProperties properties)
        {
            throw new NotImplementedException();
        }
    }
}
