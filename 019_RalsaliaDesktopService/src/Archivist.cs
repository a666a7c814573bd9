/*
 * Answers history queries against the archives of the server-side container: the versions of one
 * path, the items that exist in an archive but not on disk, and a download manifest for one
 * subtree. Each query reads an archive's streaming manifest through T.Self.GetArchiveManifest and
 * scans its nodes linearly. Nodes that are EFS-encrypted and that the requesting user cannot read
 * are left out. GetDeletedFiles and CreateDownloadManifest keep per-call state in fields (the
 * glanced directory list and the user SID), so overlapping calls on one instance share that state.
 * Cancel sets a flag that the deleted-files scan checks once, before it reads the archive
 * manifest.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using Ralsalia.Agent;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using static Ralsalia.Common.Manifest.ManifestOperations;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Time;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Notification;

namespace Ralsalia.Desktop.Service
{
    public class Archivist : IArchivist
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(Archivist));

        /// <summary>
        /// Written by Cancel on any thread and cleared at the start of each GetDeletedFiles call.
        /// </summary>
        private volatile bool canceled;

        /// <summary>
        /// Lower-cased directory roots with no trailing separator, rebuilt for each GetDeletedFiles
        /// call and used by ShouldIgnore and the progress total.
        /// </summary>
        private List<string> normalizedGlancedDirectories;
        /// <summary>
        /// Set by CreateDownloadManifest just before pruning, because the public prune callback has
        /// no parameter for the SID.
        /// </summary>
        private string userSidForDownloadManifest;

        private IContainer GetContainer()
        {
            return T.Self.GetContainer();
        }

        /// <summary>
        /// Given a path and version of the file, query all the versions exists on the current
        /// restore image
        /// </summary>
        public SingleFileVersion[] GetFileVersions(string userSid, string path, bool isFile, ImageVersion archiveToLookAt)
        {
            // Throws a GoferException when the desktop is offline, pending reboot, a reference
            // machine, unassigned or suspended, before the container is touched.
            CheckForValidState();

            var container = GetContainer();
            if (container.ServerCvd.Archives == null ||
                container.ServerCvd.Archives.Length == 0)
            {
                return new SingleFileVersion[0];
            }

            // The result holds at most one entry: the path as it appears in the requested archive,
            // or an empty array when the archive, the node or the user's access is missing.
            var archive = SelectArchive(container, archiveToLookAt);
            if (archive == null)
            {
                return new SingleFileVersion[0];
            }

            SingleFileVersion result = default(SingleFileVersion);
            if (!LookupInArchive(userSid, path, isFile, archive, ref result))
            {
                return new SingleFileVersion[0];
            }

            return new[] { result };
        }

        public GetDeletedFilesResults GetDeletedFiles(string userSid, string[] directories, IProgressToken progressToken,
                                                      ImageVersion archive)
        {
            // The flag is cleared first, so a Cancel issued before this call does not abort it.
            ClearCanceled();

            CheckForValidState();

            var container = GetContainer();
            if (container.ServerCvd.Archives == null ||
                container.ServerCvd.Archives.Length == 0)
            {
                return new GetDeletedFilesResults();
            }

            BuildNormalizedGlancedDirectories(directories);

            SetProgressTokenTotal(progressToken);

            var filesInDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var filesInDirectoriesNormalizedToSlashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var dirsInDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var dirsInDirectoriesNormalizedToSlashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // When all archived files are to be shown, the disk is not listed. The on-disk sets
            // stay empty, so every archived item under the directories is reported as deleted.
            if (!TimeMachineHelper.ShouldViewAllArchivedFiles(directories))
            {
                ListFilesInDirectories(progressToken, filesInDirectories, dirsInDirectories);
            }

            var generation = SelectArchive(container, archive);
            if (generation != null)
            {
                // Manifest paths are added to the NormalizedToSlashes sets when they are absent
                // from the matching on-disk set. Both sets compare case-insensitively.
                AddDeletedFiles(userSid, generation, dirsInDirectoriesNormalizedToSlashes,
                                filesInDirectoriesNormalizedToSlashes, filesInDirectories, dirsInDirectories);
            }

            return new GetDeletedFilesResults(ToArray(filesInDirectoriesNormalizedToSlashes), ToArray(dirsInDirectoriesNormalizedToSlashes));
        }

        private string[] ToArray(HashSet<string> s)
        {
            var result = new string[s.Count];
            s.CopyTo(result, 0);
            return result;
        }

        public void Cancel()
        {
            canceled = true;
        }

        private void ClearCanceled()
        {
            canceled = false;
        }

        private ArchiveItem SelectArchive(IContainer container, ImageVersion archive)
        {
            // A linear search by version equality that returns the first match, or null when the
            // container lists no such archive.
            foreach (var item in container.ServerCvd.Archives)
            {
                if (item.imageVersion == archive)
                {
                    return item;
                }
            }

            return null;
        }


        private void SetProgressTokenTotal(IProgressToken progressToken)
        {
            // Drives are collected in a set so that each volume is counted once. For example, C:\a
            // and C:\b add the used bytes of drive c only once.
            var drives = new HashSet<string>();
            foreach (var dir in normalizedGlancedDirectories)
            {
                var drive = PathUtils.PathVolumeLetter(dir).ToString().ToLowerInvariant();
                drives.Add(drive);
            }

            progressToken.ByteCount = 0;
            progressToken.TotalBytes = 0;
            foreach (var drive in drives)
            {
                // The progress total is the used space of the drives scanned, not the size of the
                // directories themselves.
                progressToken.TotalBytes += (ulong)T.Self.GetDriveUsedBytes(drive);
            }
        }

        private bool IsEncryptedByOtherUser(ManifestNode node, string sid)
        {
            return !IsFileReadableByUser(sid, node);
        }

        /// <summary>
        /// Prune callback
        /// </summary>
        public bool IsEncryptedByOtherUser(ManifestNode node)
        {
            return IsEncryptedByOtherUser(node, userSidForDownloadManifest);
        }

        private void BuildNormalizedGlancedDirectories(string[] directories)
        {
            if (TimeMachineHelper.ShouldViewAllArchivedFiles(directories))
            {
                // In view-all mode only the second element is used as the root; the array must
                // hold at least two entries.
                directories = new[] { directories[1] };
            }

            var filteredDirectories = T.Self.FilterVolumes(directories);
            normalizedGlancedDirectories = new List<string>();
            foreach (var dir in filteredDirectories)
            {
                normalizedGlancedDirectories.Add(PathUtils.RemoveTrailingSlash(dir.ToLowerInvariant()));
            }
        }

        private void ListFilesInDirectories(IProgressToken progressToken, HashSet<string> filesInDirectories, HashSet<string> dirsInDirectories)
        {
            var glancer = T.Self.CreateDiskGlancer(progressToken);
            foreach (var directory in normalizedGlancedDirectories)
            {
                ListFilesInDirectory(directory, glancer, filesInDirectories, dirsInDirectories);
            }
        }

        private void ListFilesInDirectory(string directory, IDiskGlancer glancer, HashSet<string> filesInDirectories, HashSet<string> dirsInDirectories)
        {
            HashSet<string> dirsFound, filesFound;
            // The glancer reports directories and files separately, and the results of all roots
            // are merged into the caller's sets.
            glancer.GlancePath(directory, out dirsFound, out filesFound);

            filesInDirectories.UnionWith(filesFound);
            dirsInDirectories.UnionWith(dirsFound);
        }

        /// <summary>
        /// Create Manifest that will be used for the download of
        /// all the files in the given archive and path
        /// </summary>
        public IManifest CreateDownloadManifest(string userSid, string path, ImageVersion archiveVersion)
        {
            IStreamingManifest archiveManifest = T.Self.GetArchiveManifest(archiveVersion);

            if (archiveManifest == null)
            {
                logger.WarnFormat("CreateDownloadManifest can't find archive for version {0} path {1}", 
                    archiveVersion, path);
                return null;
            }
            // Only the requested path and its ancestors are copied into a fresh manifest. The copy
            // is then pruned with IsEncryptedByOtherUser.
            Ralsalia.Common.Manifest.Manifest downloadManifest = new Ralsalia.Common.Manifest.Manifest();
            T.Self.CopyNodeWithLineage(archiveManifest, path, downloadManifest);
            // This must be assigned before PruneFromManifest, which calls back into
            // IsEncryptedByOtherUser(node) and reads this field.
            userSidForDownloadManifest = userSid;
            return T.Self.PruneFromManifest(downloadManifest, IsEncryptedByOtherUser);
        }

        private void CheckForValidState()
        {
            // The checks run in a fixed order, so a state that matches several conditions reports
            // the first one: network, then reference machine, then unassigned, then suspended.
            if (NotConnected() || PendingReboot())
            {
                throw new GoferException(ServerError.NetworkError);
            }

            if (ReferenceMachine())
            {
                throw new GoferException(ServerError.ArchiveNoLongerAvailable);
            }

            if (NotAssigned())
            {
                throw new GoferException(new ServerError(ServerError.Code.PvdNotAssigned));
            }

            if (Suspended())
            {
                throw new GoferException(new CvdSuspendedError(true));
            }
        }

        /// <summary>
        /// If CVD is in pending reboot state (new iso) we cannot read from the archives 
        /// because the links might be relative to the new image
        /// </summary>
        private bool PendingReboot()
        {
            // PendingReboot is tested as a bit flag, while NotAssigned and Suspended require the
            // whole state to equal that value.
            return (T.Self.GetMarquee().State & DesktopState.PendingReboot) != 0;
        }

        private bool NotAssigned()
        {
            return T.Self.GetMarquee().State == DesktopState.PvdNotAssigned;
        }

        private bool Suspended()
        {
            return T.Self.GetMarquee().State == DesktopState.Suspended;
        }

        private bool NotConnected()
        {
            return !T.Self.GetAgent().Connected;
        }

        private bool ReferenceMachine()
        {
            return GetContainer().ServerCvd.Reference;
        }

        private bool ShouldIgnore(ManifestNode node)
        {
            foreach (var directory in normalizedGlancedDirectories)
            {
                if (node.Path.StartsWith(directory + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }

        private void AddDeletedFiles(string userSid, ArchiveItem item, HashSet<string> deletedDirs,
            HashSet<string> deletedFiles, HashSet<string> filesOnDisk, HashSet<string> dirsOnDisk)
        {
            CheckCanceled();

            var manifest = T.Self.GetArchiveManifest(item.imageVersion);
            if (manifest == null)
            {
                return;
            }
            foreach (var node in manifest)
            {
                if (ShouldIgnore(node))
                {
                    continue;
                }

                if (node.Type == EntryType.File)
                {
                    // Unreadable encrypted files are skipped. Directories are not filtered this
                    // way.
                    if (IsEncryptedByOtherUser(node, userSid))
                    {
                        continue;
                    }
                    if (!filesOnDisk.Contains(node.Path))
                    {
                        deletedFiles.Add(node.Path);
                    }
                }
                else
                {
                    if (!dirsOnDisk.Contains(node.Path))
                    {
                        deletedDirs.Add(node.Path);
                    }
                }
            }
        }

        private void CheckCanceled()
        {
            if (canceled)
            {
                throw new CancelException();
            }
        } 

        /// <summary>
        /// Returns false when the node is missing, has the wrong kind, or is unreadable by the
        /// user. Otherwise it fills result from the archive item and the node.
        /// </summary>
        private bool LookupInArchive(string userSid, string path, bool isFile, ArchiveItem archive,
                                     ref SingleFileVersion result)
        {
            var node = GetNodeInArchive(path, archive);
            if (node == null)
            {
                return false;
            }

            if (!CheckType(isFile, node))
            {
                return false;
            }

            if (!IsFileReadableByUser(userSid, node))
            {
                return false;
            }

            if (isFile)
            {
                result = CreateSingleFileVersion(archive, (FileEntry)node);
            }
            else
            {
                result = CreateSingleFileVersion(archive, (EntryContainer)node);
            }

            logger.TraceFormat("LookupInArchive: Found SingleFileVersion for path {0}, version {1}",
                               path, result);

            return true;
        }

        private bool CheckType(bool isFile, ManifestNode node)
        {
            var nodeIsFile = node.Type == EntryType.File;
            // True only when the requested kind and the node kind agree: file with file, or
            // directory with a non-file entry.
            return isFile && nodeIsFile || !isFile && !nodeIsFile;
        }

        private bool IsFileReadableByUser(string sid, ManifestNode node)
        {
            // Unencrypted nodes are readable by everyone. Encrypted ones require the SID to appear
            // among the EFS user entries.
            if (!EfsUtils.IsEncryptedFile(node))
            {
                return true;
            }

            foreach (var userInfo in node.EfsInfo.Users)
            {
                if (HadFoundUser(userInfo, sid))
                {
                    return true;
                }
            }

            return false;
        }

        private bool HadFoundUser(EfsInfo.EfsUserInfo userInfo, string sid)
        {
            var userSid = userInfo.Sid;
            if (userInfo.Sid == null)
            {
                // Entries that have no SID are resolved from their display information. An
                // unresolved entry matches nobody.
                userSid = T.Self.TranslateDisplayName(userInfo.DisplayInfo);
            }

            if (userSid == null)
            {
                return false;
            }

            // The comparison uses the string form of the SID and ignores case.
            return string.Equals(sid, userSid.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        private ManifestNode GetNodeInArchive(string path, ArchiveItem archive)
        {
            var archiveManifest = T.Self.GetArchiveManifest(archive.imageVersion);
            if (archiveManifest == null)
            {
                return null;
            }
            return GetNode(archiveManifest, path);
        }

        private ManifestNode GetNode(IStreamingManifest manifest, string path)
        {
            foreach (var node in manifest)
            {
                // A linear scan that ignores case and returns the first node whose path matches in
                // full.
                if (string.Compare(node.Path, path, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return node;
                }
            }

            return null;
        }

        private SingleFileVersion CreateSingleFileVersion(ArchiveItem item, FileEntry node)
        {
            return new SingleFileVersion
                {
                    imageVersion = item.imageVersion, 
                    snapshotCreationTime = item.creationTime, 
                    size = node.Size,
                    modifyTime = TimeUtils.FileTimeToDateTime(node.ModifyTime)
                };
        }

        private SingleFileVersion CreateSingleFileVersion(ArchiveItem item, EntryContainer node)
        {
            return new SingleFileVersion
                {
                    imageVersion = item.imageVersion, 
                    snapshotCreationTime = item.creationTime,
                    size = TotalChildrenSize(item, node),
                    modifyTime = TimeUtils.FileTimeToDateTime(node.ModifyTime)
                };
        }

        private long TotalChildrenSize(ArchiveItem item, EntryContainer container)
        {
            var manifest = T.Self.GetArchiveManifest(item.imageVersion);

            long totalSize = 0;
            foreach (var child in manifest)
            {
                if (child.Type != EntryType.File)
                {
                    continue;
                }

                // IsChildNode matches descendants at any depth, so nested files count toward the
                // size.
                if (!IsChildNode(child, container))
                {
                    continue;
                }

                totalSize += ((FileEntry)child).Size;
            }

            return totalSize;
        }

        private bool IsChildNode(ManifestNode node, ManifestNode parent)
        {
            var parentPath = parent.Path;
            var nodePath = node.Path;

            // The prefix must be followed by a backslash. For parent "c:\a", "c:\a\b\f.txt"
            // qualifies, while "c:\ab\f.txt" and "c:\a" do not.
            return nodePath.Length > parentPath.Length &&
              nodePath.StartsWith(parentPath, StringComparison.OrdinalIgnoreCase) &&
              nodePath[parentPath.Length] == '\\';
        }
    }
}
