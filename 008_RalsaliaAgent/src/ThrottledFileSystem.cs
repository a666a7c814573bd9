/*
 * Wraps another file system so that the file streams it opens are throttled. Every operation is
 * forwarded unchanged to the wrapped instance. Only OpenFile and OpenExistingFile differ: they
 * pass the stream they get back through the injected IThrottledStreamCreator. Listing, metadata,
 * moves, deletes and size changes reach the inner file system without any throttling.
 */
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Agent
{
    public class ThrottledFileSystem : FileSystemCommonBase
    {
        /// <summary>
        /// The wrapped file system that performs every actual operation.
        /// </summary>
        private readonly IFileSystem fs;
        /// <summary>
        /// Produces the throttled wrapper around each stream opened through this class.
        /// </summary>
        private readonly IThrottledStreamCreator throttledStreamCreator;

        public ThrottledFileSystem(IFileSystem fs, IThrottledStreamCreator throttledStreamCreator)
        {
            this.fs = fs;
            this.throttledStreamCreator = throttledStreamCreator;
        }

        /// <summary>
        /// Reports the inner file system's identity, so the wrapper cannot be told apart from it by
        /// Id.
        /// </summary>
        public override FileSystemId Id
        {
            get
            {
                return fs.Id;
            }
        }

        public override void CreateDirectory(FileProperties properties)
        {
            fs.CreateDirectory(properties);
        }

        public override void CopyFile(FileProperties properties, string dstPath)
        {
            fs.CopyFile(properties, dstPath);
        }

        public override void SetMetadata(FileProperties properties, MetaData metaData)
        {
            fs.SetMetadata(properties, metaData);
        }

        public override FileTimes GetFileTimes(FileProperties properties)
        {
            return fs.GetFileTimes(properties);
        }

        public override MetaData GetMetadata(FileProperties properties)
        {
            return fs.GetMetadata(properties);
        }

        public override IFileStream OpenFile(FileProperties properties, FileMode openMode,
            FileAccess accessMask, FileShare shareMode, FileStreamFlags flags)
        {
            // Opening is delegated with the same mode, access, share and flags; a null result from
            // the inner file system is returned as null rather than wrapped.
            var file = fs.OpenFile(properties, openMode, accessMask, shareMode, flags);
            if (file == null)
            {
                return null;
            }
            // Only data read or written through the returned stream is throttled; CopyFile and
            // MoveFile above go straight to the inner file system.
            return throttledStreamCreator.CreateThrottedStream(file);
        }

        public override List<string> ListFiles(string dirPath)
        {
            return fs.ListFiles(dirPath);
        }

        public override List<string> ListDirectories(string dirPath)
        {
            return fs.ListDirectories(dirPath);
        }

        public override IEnumerable<FileEntryInfo> EnumerateDirectoryContents(string dirPath)
        {
            return fs.EnumerateDirectoryContents(dirPath);
        }

        public override List<string> EnumerateStreams(FileProperties properties)
        {
            return fs.EnumerateStreams(properties);
        }

        public override void MoveFile(FileProperties srcProperties, string dstPath)
        {
            fs.MoveFile(srcProperties, dstPath);
        }

        public override void MoveDir(string srcPath, string dstPath)
        {
            fs.MoveDir(srcPath, dstPath);
        }

        public override bool DeleteFile(FileProperties properties)
        {
            return fs.DeleteFile(properties);
        }

        public override void DeleteDir(FileProperties properties, bool recursive)
        {
            fs.DeleteDir(properties, recursive);
        }

        public override long GetFileSize(FileProperties properties)
        {
            return fs.GetFileSize(properties);
        }

        public override void SetFileSize(FileProperties properties, long fileSize)
        {
            fs.SetFileSize(properties, fileSize);
        }

        public override bool Exists(FileProperties properties)
        {
            return fs.Exists(properties);
        }

        public override bool IsDir(string dirPath)
        {
            return fs.IsDir(dirPath);
        }

        public override IFileStream OpenExistingFile(FileProperties properties, FileAccess access)
        {
            // Uses the same null handling as OpenFile, so only a stream that was actually opened
            // gets wrapped.
            var file = fs.OpenExistingFile(properties, access);
            if (file == null)
            {
                return null;
            }
            return throttledStreamCreator.CreateThrottedStream(file);
        }
    }
}
