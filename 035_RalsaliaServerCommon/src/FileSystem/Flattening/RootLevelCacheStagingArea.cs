/*
 * Wraps another staging area and short-circuits its need-checks by volume. The constructor records
 * the names of the top-level directories of the temporary file system. NeedsFileData,
 * NeedsFileMetadata and NeedsDirMetadata return true at once when a path's volume letter matches
 * none of those names; otherwise they ask the wrapped area. All other calls pass straight through,
 * except the offline-file calls, which throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Common.FileSystem.Flattening
{
    public class RootLevelCacheStagingArea : IStagingArea
    {
        private readonly IStagingArea underlyingStagingArea;
        /// <summary>
        /// This is a snapshot taken once at construction, so directories created later are never
        /// seen.
        /// </summary>
        private readonly HashSet<string> rootDirs;

        public RootLevelCacheStagingArea(IStagingArea underlyingStagingArea, IFileSystem currentTempFileSystem)
        {
            this.underlyingStagingArea = underlyingStagingArea;

            // Matching ignores case, so a root directory "d" matches volume letter 'D'.
            rootDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var ls = currentTempFileSystem.ListDirectories(string.Empty);
            foreach (var str in ls)
            {
                rootDirs.Add(str);
            }
        }

        public CreationResult PreserveData(string path, Signature dataSignature)
        {
            return underlyingStagingArea.PreserveData(path, dataSignature);
        }

        public CreationResult PreserveData(FileProperties properties)
        {
            return underlyingStagingArea.PreserveData(properties);
        }

        public void PreserveDirMeta(string path, Signature metaSignature)
        {
            underlyingStagingArea.PreserveDirMeta(path, metaSignature);
        }

        public void PreserveFileMeta(string path, Signature metaSignature)
        {
            underlyingStagingArea.PreserveFileMeta(path, metaSignature);
        }

        public bool NeedsPreserveFileMeta(string path)
        {
            return underlyingStagingArea.NeedsPreserveFileMeta(path);
        }

        public MetaData GetMetaData(string path, Signature metaSignature)
        {
            return underlyingStagingArea.GetMetaData(path, metaSignature);
        }

        public long GetFileSize(string path)
        {
            return underlyingStagingArea.GetFileSize(path);
        }

        public bool NeedsFileData(string path, Signature dataSignature, long size)
        {
            var vr = GetVolumeRoot(path);
            // Example: with roots "C" and "D", a path on E is reported as needed without asking
            // the wrapped area. A path on C is delegated.
            if (!rootDirs.Contains(vr)) return true;

            return underlyingStagingArea.NeedsFileData(path, dataSignature, size);
        }

        public bool NeedsFileMetadata(string path, Signature metaSignature)
        {
            var vr = GetVolumeRoot(path);
            if (!rootDirs.Contains(vr)) return true;

            return underlyingStagingArea.NeedsFileMetadata(path, metaSignature);
        }

        public bool NeedsDirMetadata(string path, Signature metaSignature)
        {
            var vr = GetVolumeRoot(path);
            if (!rootDirs.Contains(vr)) return true;

            return underlyingStagingArea.NeedsDirMetadata(path, metaSignature);
        }

        public bool HaveEnoughDiskspace(char driveLetter, long requiredSize)
        {
            return underlyingStagingArea.HaveEnoughDiskspace(driveLetter, requiredSize);
        }

        public bool NeedsOfflineFile(string path, long size)
        {
            throw new NotSupportedException("OFFLINE files are not supported in RootLevelCacheStagingArea");
        }

        public void CreateOfflineFile(string path, long fileSize)
        {
            throw new NotSupportedException("OFFLINE files are not supported in RootLevelCacheStagingArea");
        }

        public void PrintIoStatistics()
        {
            underlyingStagingArea.PrintIoStatistics();
        }

        /// <summary>
        /// Returns a one-character string, so only single-character root directory names can ever
        /// match.
        /// </summary>
        private string GetVolumeRoot(string path)
        {
            char pathVolumeLetter = PathUtils.PathVolumeLetter(path);
            return pathVolumeLetter.ToString();
        }
    }
}
