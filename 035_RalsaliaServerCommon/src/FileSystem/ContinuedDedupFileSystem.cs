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
    /// A dedup index carried on as a dedup file system, so that the layers over a dedup file
    /// system (vane, properties verifier) can be put over an index alone. Only the index is
    /// there: plain file operations are not supported.
    /// </summary>
    public class ContinuedDedupFileSystem : FileSystemCommonBase, IDedupFileSystem
    {
        private readonly IDedupIndex dedupIndex;

        public ContinuedDedupFileSystem(IDedupIndex dedupIndex)
        {
            this.dedupIndex = dedupIndex;
        }

        private static NotSupportedException IndexOnly()
        {
            return new NotSupportedException("A continued dedup file system holds a dedup index only");
        }

        public override FileSystemId Id { get { return FileSystemId.Undefined; } }
        public override IFileStream OpenFile(FileProperties properties, FileMode openMode, FileAccess accessMask, FileShare shareMode, FileStreamFlags flags) { throw IndexOnly(); }
        public override void MoveFile(FileProperties srcProperties, string dstPath) { throw IndexOnly(); }
        public override void MoveDir(string srcPath, string dstPath) { throw IndexOnly(); }
        public override void CopyFile(FileProperties properties, string dstPath) { throw IndexOnly(); }
        public override bool DeleteFile(FileProperties properties) { throw IndexOnly(); }
        public override void DeleteDir(FileProperties properties, bool recursive) { throw IndexOnly(); }
        public override IFileStream OpenExistingFile(FileProperties properties, FileAccess access) { throw IndexOnly(); }
        public override void CreateDirectory(FileProperties properties) { throw IndexOnly(); }
        public override List<string> ListFiles(string dirPath) { throw IndexOnly(); }
        public override List<string> ListDirectories(string dirPath) { throw IndexOnly(); }
        public override IEnumerable<FileEntryInfo> EnumerateDirectoryContents(string dirPath) { throw IndexOnly(); }
        public override List<string> EnumerateStreams(FileProperties properties) { throw IndexOnly(); }
        public override bool Exists(FileProperties properties) { throw IndexOnly(); }
        public override bool IsDir(string dirPath) { throw IndexOnly(); }
        public override long GetFileSize(FileProperties properties) { throw IndexOnly(); }
        public override void SetFileSize(FileProperties properties, long fileSize) { throw IndexOnly(); }
        public override FileTimes GetFileTimes(FileProperties properties) { throw IndexOnly(); }
        public override void SetMetadata(FileProperties properties, MetaData metaData) { throw IndexOnly(); }
        public override MetaData GetMetadata(FileProperties properties) { return dedupIndex.GetMetadata(properties); }

        public CreationResult CreateCopy(Signature signature, string dstPath, MetaData metaData, long sizeHint, PvdId cvdId) { return dedupIndex.CreateCopy(signature, dstPath, metaData, sizeHint, cvdId); }
        public DedupIndexFileInfo GetDedupIndexFileInfo(FileProperties properties) { return dedupIndex.GetDedupIndexFileInfo(properties); }
        public IFileStream OpenStream(FileProperties properties, string streamName, FileMode openMode, FileAccess accessMask, FileShare shareMode, FileStreamFlags flags) { return dedupIndex.OpenStream(properties, streamName, openMode, accessMask, shareMode, flags); }
        public SisCheckResult CheckGen2Data(FileProperties properties) { return dedupIndex.CheckGen2Data(properties); }
        public IFileStream OpenFileRead(FileProperties properties, bool param) { return dedupIndex.OpenFileRead(properties, param); }
        public SisCheckResult CheckMetadata(FileProperties properties) { return dedupIndex.CheckMetadata(properties); }
        public void InsertMetaToSis(FileProperties properties, MetaData metadata) { dedupIndex.InsertMetaToSis(properties, metadata); }
        public void MoveToLostAndFound(FileProperties properties) { dedupIndex.MoveToLostAndFound(properties); }
        public bool ExistsInSis2(FileProperties properties) { return dedupIndex.ExistsInSis2(properties); }

        /// <summary>
        /// The index keeps no state of its own to recover.
        /// </summary>
        public bool TryRecoverAfterError() { return true; }

        public void ForceFlush(Action completionCallback) { completionCallback(); }
    }
}
