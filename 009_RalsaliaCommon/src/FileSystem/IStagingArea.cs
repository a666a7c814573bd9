/*
 * Declares a staging area that keeps file data, file metadata and directory metadata by path and
 * signature. It also creates offline placeholder files of a given size and checks free space per
 * drive.
 */
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.FileSystem
{
    public interface IStagingArea
    {       
        /// <summary>
        /// One overload takes a path and data signature, the other a FileProperties; both return a
        /// CreationResult.
        /// </summary>
        CreationResult PreserveData(string path, Signature dataSignature);
        CreationResult PreserveData(FileProperties properties);
        void PreserveDirMeta(string path, Signature metaSignature);
        void PreserveFileMeta(string path, Signature metaSignature);
        bool NeedsPreserveFileMeta(string path);

        MetaData GetMetaData(string path, Signature metaSignature);
        long GetFileSize(string path);
        /// <summary>
        /// The Needs* queries pair with the Preserve* and CreateOfflineFile calls, taking a path
        /// with a signature or size.
        /// </summary>
        bool NeedsFileData(string path, Signature dataSignature, long size);
        bool NeedsFileMetadata(string path, Signature metaSignature);
        bool NeedsDirMetadata(string path, Signature metaSignature);
        /// <summary>
        /// Free space is checked per drive letter against a byte count.
        /// </summary>
        bool HaveEnoughDiskspace(char driveLetter, long requiredSize);
        bool NeedsOfflineFile(string path, long size);
        void CreateOfflineFile(string path, long fileSize);
        void PrintIoStatistics();
    }
}
