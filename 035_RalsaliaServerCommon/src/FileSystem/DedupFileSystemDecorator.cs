using System;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Common.FileSystem
{
    /// <summary>
    /// A dedup file system that hands every call to another; the layers over the dedup file
    /// system (vane, properties verifier) change only what they add.
    /// </summary>
    public abstract class DedupFileSystemDecorator : FileSystemCommonBase, IDedupFileSystem
    {
        protected readonly IDedupFileSystem inner;

        protected DedupFileSystemDecorator(IDedupFileSystem inner)
        {
            this.inner = inner;
        }

        public override FileSystemId Id { get { return inner.Id; } }
        public override IFileStream OpenFile(FileProperties properties, FileMode openMode, FileAccess accessMask, FileShare shareMode, FileStreamFlags flags) { return inner.OpenFile(properties, openMode, accessMask, shareMode, flags); }
        public override void MoveFile(FileProperties srcProperties, string dstPath) { inner.MoveFile(srcProperties, dstPath); }
        public override void MoveDir(string srcPath, string dstPath) { inner.MoveDir(srcPath, dstPath); }
        public override void CopyFile(FileProperties properties, string dstPath) { inner.CopyFile(properties, dstPath); }
        public override bool DeleteFile(FileProperties properties) { return inner.DeleteFile(properties); }
        public override void DeleteDir(FileProperties properties, bool recursive) { inner.DeleteDir(properties, recursive); }
        public override IFileStream OpenExistingFile(FileProperties properties, FileAccess access) { return inner.OpenExistingFile(properties, access); }
        public override void CreateDirectory(FileProperties properties) { inner.CreateDirectory(properties); }
        public override List<string> ListFiles(string dirPath) { return inner.ListFiles(dirPath); }
        public override List<string> ListDirectories(string dirPath) { return inner.ListDirectories(dirPath); }
        public override IEnumerable<FileEntryInfo> EnumerateDirectoryContents(string dirPath) { return inner.EnumerateDirectoryContents(dirPath); }
        public override List<string> EnumerateStreams(FileProperties properties) { return inner.EnumerateStreams(properties); }
        public override bool Exists(FileProperties properties) { return inner.Exists(properties); }
        public override bool IsDir(string dirPath) { return inner.IsDir(dirPath); }
        public override long GetFileSize(FileProperties properties) { return inner.GetFileSize(properties); }
        public override void SetFileSize(FileProperties properties, long fileSize) { inner.SetFileSize(properties, fileSize); }
        public override FileTimes GetFileTimes(FileProperties properties) { return inner.GetFileTimes(properties); }
        public override MetaData GetMetadata(FileProperties properties) { return ((IDedupIndex)inner).GetMetadata(properties); }
        public override void SetMetadata(FileProperties properties, MetaData metaData) { inner.SetMetadata(properties, metaData); }

        public virtual CreationResult CreateCopy(Signature signature, string dstPath, MetaData metaData, long sizeHint, PvdId cvdId) { return inner.CreateCopy(signature, dstPath, metaData, sizeHint, cvdId); }
        public virtual DedupIndexFileInfo GetDedupIndexFileInfo(FileProperties properties) { return inner.GetDedupIndexFileInfo(properties); }
        public virtual IFileStream OpenStream(FileProperties properties, string streamName, FileMode openMode, FileAccess accessMask, FileShare shareMode, FileStreamFlags flags) { return inner.OpenStream(properties, streamName, openMode, accessMask, shareMode, flags); }
        public virtual SisCheckResult CheckGen2Data(FileProperties properties) { return inner.CheckGen2Data(properties); }
        public virtual IFileStream OpenFileRead(FileProperties properties, bool param) { return inner.OpenFileRead(properties, param); }
        public virtual SisCheckResult CheckMetadata(FileProperties properties) { return inner.CheckMetadata(properties); }
        public virtual void InsertMetaToSis(FileProperties properties, MetaData metadata) { inner.InsertMetaToSis(properties, metadata); }
        public virtual void MoveToLostAndFound(FileProperties properties) { inner.MoveToLostAndFound(properties); }
        public virtual bool ExistsInSis2(FileProperties properties) { return inner.ExistsInSis2(properties); }
        public virtual bool TryRecoverAfterError() { return inner.TryRecoverAfterError(); }
        public virtual void ForceFlush(Action completionCallback) { inner.ForceFlush(completionCallback); }
    }
}
