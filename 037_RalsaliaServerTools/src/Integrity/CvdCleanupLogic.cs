/*
 * Scans every layer of a flattened store and replaces certain cached files with an empty file plus
 * an empty ":NegativeFile" marker, then rewrites manifests and del-lists to match. The public Do
 * checks the store, then walks the sorted version list in pairs, with the earlier entry as the
 * newer layer. For each layer, CleanupFileSystem runs an IterativeScanner with the nested
 * FileSystemCleaner as both lister and event handler, and the cleaner gathers the paths it
 * cleaned. Those paths decide whether a fixed manifest is written under the ".CvdCleanup" name and
 * swapped in. In read-only mode nothing is deleted, created, written or moved; the same checks
 * only log.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.BackRunner;
using Ralsalia.Server.Common.BackRunner.Scanners;
using Ralsalia.Server.Common.FileSystem.Flattening;

namespace Ralsalia.Server.Tools.Integrity
{
    public class CvdCleanupLogic
    {
        /// <summary>
        /// Suffix of the temporary fixed manifest inside a layer; SwapManifests promotes it to
        /// "manifest" and CleanupTempManifest deletes it in the finally block.
        /// </summary>
        private const string CvdCleanupFixedManifestSuffix = ".CvdCleanup";
        /// <summary>
        /// When true, every step still scans and logs, but files, manifests and del-lists are left
        /// untouched.
        /// </summary>
        private readonly bool readOnly;

        public CvdCleanupLogic(bool readOnly)
        {
            this.readOnly = readOnly;
        }

        public void Do(FlatteningFileSystem flatteningFileSystem)
        {
            // Layers are read directly by name from the underlying file system, so nothing runs
            // until flattening is complete.
            if (!flatteningFileSystem.IsFlattenCompleted())
            {
                Console.WriteLine("Cvd is not flattened. Stopping");
                return;
            }

            IList<string> sortedVersions = flatteningFileSystem.GetSortedVersions();
            if (sortedVersions.Count == 0)
            {
                Console.WriteLine("Cvd has no layers. Stopping");
                return;
            }

            // Archived versions are only listed for the operator; the cleanup itself uses just
            // sortedVersions.
            IList<ArchiveInfo> archivedVersions = flatteningFileSystem.GetArchivedVersions();
            foreach (ArchiveInfo archiveInfo in archivedVersions)
            {
                Console.WriteLine("Found archive: {0}", archiveInfo);
            }

            Do(flatteningFileSystem, sortedVersions);
        }

        private void Do(FlatteningFileSystem flatteningFileSystem, IList<string> sortedVersions)
        {
            string newerVersion = sortedVersions[0];
            // The loop runs Count times, from 1 through Count inclusive, and the layer being
            // scanned is always sortedVersions[i - 1], which equals newerVersion. With [A, B, C]:
            // i=1 scans A against delta(A, B); i=2 scans B against delta(B, C); i=3 has no older
            // layer and scans C with its own manifest. With one version, only the special case
            // runs.
            for (int i = 1; i <= sortedVersions.Count; i++)
            {
                string olderVersion = i < sortedVersions.Count ? sortedVersions[i] : null;

                IManifest result, olderManifest, newerManifest;
                if (i < sortedVersions.Count)
                {
                    // Ignoring special case at the end, when result == newerManifest
                    newerManifest = GetManifest(flatteningFileSystem, newerVersion);
                    olderManifest = GetManifest(flatteningFileSystem, olderVersion);
                    result = ManifestOperations.DeltaForUploadManifest(newerManifest, olderManifest);
                }
                else
                {
                    // Special case
                    newerManifest = GetManifest(flatteningFileSystem, newerVersion);
                    // With no older layer, all three manifests are the same object. A path missing
                    // from it is missing from both sides, and a path marked deleted compares equal
                    // to itself, so both cases qualify for cleanup.
                    olderManifest = newerManifest;
                    result = newerManifest;
                }

                string version = sortedVersions[i - 1];
                Console.WriteLine("Scanning version {0} out of {1} (layer name: '{2}')", 
                    i, sortedVersions.Count, version);

                IFileSystem fileSystem = GetVersionFileSystem(flatteningFileSystem, version);
                try
                {
                    bool changed = CleanupFileSystem(flatteningFileSystem, version, result, newerManifest, olderManifest);
                    // The manifest is read again from disk here, before SwapManifests, so it is
                    // still this layer's unfixed manifest.
                    HandleDeletedFiles(flatteningFileSystem, GetManifest(flatteningFileSystem, newerVersion), version);

                    if (changed)
                    {
                        // Only true when not read-only and at least one path was dropped, so the
                        // fixed file exists only in that case.
                        SwapManifests(fileSystem);
                    }
                }
                finally
                {
                    CleanupTempManifest(fileSystem);
                }

                // Moves the window down one layer; on the last pass olderVersion is null, but the
                // loop ends there.
                newerVersion = olderVersion;
            }
        }

        private static void SwapManifests(IFileSystem fileSystem)
        {
            // The UTC file time keeps repeated runs from overwriting an earlier backup of the same
            // layer.
            string oldManifestName = String.Format("{0}.{1}.before-cleanup-fix",
                "manifest",
                DateTime.UtcNow.ToFileTime());

            Console.WriteLine("Manifest has been fixed - the original copy is located under '{0}'", oldManifestName);
            // The original must be moved away first so that the name "manifest" is free for the
            // fixed copy.
            fileSystem.MoveFile(new FileProperties {path = "manifest"}, oldManifestName);

            fileSystem.MoveFile(new FileProperties {path = "manifest" + CvdCleanupFixedManifestSuffix},
                "manifest");
        }

        /// <summary>
        /// Checks the files deleted in the given manifest against the layer's del-list, and rewrites the del-list.
        /// </summary>
        /// <param name="flatteningFileSystem">The flattening file system.</param>
        /// <param name="result">The manifest of the layer.</param>
        /// <param name="version">The layer name.</param>
        private void HandleDeletedFiles(FlatteningFileSystem flatteningFileSystem, IEnumerable<ManifestNode> result,
            string version)
        {
            // The manifest passed in is the layer's full manifest, so every deleted file entry in
            // the layer is collected, not just those touched by the cleanup.
            IList<string> deletedFilesFromManifest = GetDeletedFilesFromManifest(result);
            if ((deletedFilesFromManifest.Count > 0))
            {
                string archiveDelList = StringUtils.ConcatPath(version, "delList");
                // A missing del-list is only logged; in write mode a new one is still produced
                // below.
                if (!flatteningFileSystem.UnderlyingFileSystem.Exists(new FileProperties {path = archiveDelList}))
                {
                    Console.WriteLine("Del-list is missing from the original layer");
                }
                else
                {
                    ValidateDeletedFiles(deletedFilesFromManifest, flatteningFileSystem, archiveDelList);
                }

                if (!readOnly)
                {
                    // In write mode the del-list is rebuilt from the manifest's deleted files,
                    // whether or not the validation above found differences.
                    CreateDeleteMarker(deletedFilesFromManifest, flatteningFileSystem, archiveDelList);
                }
            }
        }

        private static void CreateDeleteMarker(IEnumerable<string> deletedFilesFromManifest,
            FlatteningFileSystem flatteningFileSystem, string archiveDelList)
        {
            // Each deleted path is marked and the marker is finalized and disposed before the move
            // below.
            using (IDeleteMarker deleteMarker = flatteningFileSystem.CreateDeleteMarker())
            {
                foreach (string deletedFile in deletedFilesFromManifest)
                {
                    deleteMarker.MarkFileForDeletion(deletedFile);
                }

                deleteMarker.MarkFinalize();
            }

            // The file at tmp\delList in the underlying file system is then moved to the layer's
            // del-list path.
            flatteningFileSystem.UnderlyingFileSystem.MoveFile(
                new FileProperties
                {
                    path = StringUtils.ConcatPath("tmp", "delList")
                }, archiveDelList);
        }

        /// <summary>
        /// Only reports differences between the manifest and the del-list; neither list is changed
        /// here.
        /// </summary>
        private static void ValidateDeletedFiles(ICollection<string> deletedFilesFromManifest, FlatteningFileSystem flatteningFileSystem, string archiveDelList)
        {
            IList<string> delList = GetDelListFiles(flatteningFileSystem, archiveDelList);
            if (delList.Count != deletedFilesFromManifest.Count)
            {
                Console.WriteLine("There is a mismatch between the deleted-files in the manifest, and the del-list");
            }

            // Remove takes one matching entry at a time from the loaded copy. A path listed twice
            // in the manifest but once in the del-list is therefore reported as missing on its
            // second occurrence.
            foreach (string deletedFile in deletedFilesFromManifest)
            {
                if (!delList.Remove(deletedFile))
                {
                    Console.WriteLine("The file '{0}' was not originally in the del-list, adding it", deletedFile);
                }
            }

            // Whatever Remove did not consume exists only in the del-list.
            foreach (string leftOver in delList)
            {
                Console.WriteLine("The file '{0}' was in the del-list, but not mentioned in the manifest", leftOver);
            }
        }

        /// <summary>
        /// Reads paths until ReadNextPath returns null; order and duplicates are kept as stored.
        /// </summary>
        private static IList<string> GetDelListFiles(FlatteningFileSystem flatteningFileSystem, string archiveDelList)
        {
            IList<string> delList = new List<string>();
            using (DelListReader delListReader = new DelListReader(flatteningFileSystem.UnderlyingFileSystem.OpenFileRead(new FileProperties {path = archiveDelList})))
            {
                string item = delListReader.ReadNextPath();
                while (item != null)
                {
                    delList.Add(item);
                    item = delListReader.ReadNextPath();
                }
            }
            return delList;
        }

        /// <summary>
        /// Collects paths of file entries whose operation is Delete; other entry types are ignored
        /// even when deleted.
        /// </summary>
        private static IList<string> GetDeletedFilesFromManifest(IEnumerable<ManifestNode> result)
        {
            IList<string> deletedFilesFromManifest = new List<string>();
            foreach (ManifestNode node in result)
            {
                if (node.Operation == ManifestOperation.Delete || node.Operation == ManifestOperation.Delete)
                {
                    if (node.Type == EntryType.File)
                    {
                        deletedFilesFromManifest.Add(node.Path);
                    }
                }
            }
            return deletedFilesFromManifest;
        }

        /// <summary>
        /// Removes all ':CVD' files, which are CACHED NEGATIVE (only from older versions), and have their older copy deleted too.
        /// </summary>
        /// <param name="flatteningFileSystem">The flattening file system.</param>
        /// <param name="version">The version to operate upon.</param>
        /// <param name="result">The result of the diff/merge process.</param>
        /// <param name="newerManifest">The newer manifest.</param>
        /// <param name="olderManifest">The older manifest.</param>
        /// <returns>True if file system has been updated.</returns>
        private bool CleanupFileSystem(FlatteningFileSystem flatteningFileSystem, string version, IManifest result,
            IManifest newerManifest, IManifest olderManifest)
        {
            // Mounts the layer's own folder, so scanned paths and manifest paths are both relative
            // to the layer.
            IFileSystem fileSystem = GetVersionFileSystem(flatteningFileSystem, version);
            FileSystemCleaner cleaner = new FileSystemCleaner(fileSystem, result, newerManifest, olderManifest, readOnly);
            IIterativeScanner scanner = new IterativeScanner(cleaner, cleaner, new UnboundedTaskBound());
            // Scanning finishes before the manifest is touched; the cleaner only records paths
            // while scanning.
            scanner.Scan(null, new DummyQueueStatus());
            ICollection<string> deletedFiles = cleaner.GetDeletedPaths();
            if (!readOnly)
            {
                if (deletedFiles.Count > 0)
                {
                    // The fixed manifest is the layer's own (newer) manifest with the dropped
                    // paths left out.
                    FixManifest(fileSystem, newerManifest, deletedFiles);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Copies every node of the given manifest except those in deletedFiles into the
        /// ".CvdCleanup" manifest, keeping each node's source. Contains is checked once per node.
        /// </summary>
        private static void FixManifest(IFileCreator fileSystem, IEnumerable<ManifestNode> newerManifest,
            ICollection<string> deletedFiles)
        {
            using (IStreamingWriteManifest manifest = GetWriteManifest(fileSystem))
            {
                foreach (ManifestNode node in newerManifest)
                {
                    if (deletedFiles.Contains(node.Path))
                    {
                        continue;
                    }
                    manifest.InsertNode(node, node.Source);
                }
                Console.WriteLine();
                // Finalizing before disposal makes the written manifest complete before
                // SwapManifests moves it.
                manifest.FinalizeManifest();
            }
        }

        private static IStreamingWriteManifest GetWriteManifest(IFileCreator fileSystem)
        {
            return new BinaryStreamingWriteManifest(fileSystem,
                "manifest" + CvdCleanupFixedManifestSuffix);
        }

        /// <summary>
        /// Runs in the finally block for every layer, including read-only runs and layers where
        /// nothing was written.
        /// </summary>
        private static void CleanupTempManifest(IFileSystem fileSystem)
        {
            fileSystem.DeleteFile(new FileProperties
            {
                path = "manifest" + CvdCleanupFixedManifestSuffix
            });
        }

        private static MountedFileSystem GetVersionFileSystem(FlatteningFileSystem flatteningFileSystem, string version)
        {
            return new MountedFileSystem(flatteningFileSystem.UnderlyingFileSystem, version);
        }

        /// <summary>
        /// Reads the file named "manifest" in the version's folder; each call rereads it from disk.
        /// </summary>
        private static IManifest GetManifest(FlatteningFileSystem flatteningFileSystem, string version)
        {
            IFileOpener fileSystemReader = GetVersionFileSystem(flatteningFileSystem, version);
            return ManifestUtils.ReadManifest(fileSystemReader, "manifest");
        }

        /// <summary>
        /// Scanner callback that decides, per scanned file, whether a cached file in this layer
        /// should be reduced to an empty negative file. It also remembers which of those paths must
        /// be dropped from the layer's manifest.
        /// </summary>
        private class FileSystemCleaner : IScanEventHandler, IScanLister
        {
            private readonly IFileSystem fileSystem;
            private readonly IManifest manifest;
            private readonly IManifest newerManifest;
            private readonly IManifest olderManifest;
            private readonly bool readOnly;
            private readonly ICollection<string> volumes;
            private readonly ICollection<string> deletedPaths;

            public FileSystemCleaner(IFileSystem fileSystem, IManifest manifest, IManifest newerManifest, IManifest olderManifest, bool readOnly)
            {
                this.fileSystem = fileSystem;
                this.manifest = manifest;
                this.newerManifest = newerManifest;
                this.olderManifest = olderManifest;
                this.readOnly = readOnly;

                volumes = new List<string>();
                foreach (ManifestNode node in manifest.Volumes)
                {
                    // Turns each volume path into a directory prefix by removing colons and adding
                    // a backslash, e.g. "C:" becomes "C\".
                    volumes.Add(node.Path.Replace(":", String.Empty) + @"\");
                }

                deletedPaths = new List<string>();
            }

            public ICollection<string> GetDeletedPaths()
            {
                return deletedPaths;
            }

            public void OnScanStart()
            {
            }

            public void OnScanDirStart(string path, FileEntryInfo fileEntryInfo)
            {
            }

            public void OnScanDirFinish(string path)
            {
            }

            /// <summary>
            /// Only files under one of the manifest's volume prefixes are considered; directory
            /// callbacks do nothing.
            /// </summary>
            public void OnScanFile(string path, FileEntryInfo fileEntryInfo, IQueueStatus queueStatus)
            {
                bool isCvdFile = IsCvdFile(path);
                if (isCvdFile)
                {
                    HandleCvdFile(path);
                }
            }

            private void HandleCvdFile(string path)
            {
                FileProperties negativeFileProperties = new FileProperties {path = path + ":NegativeFile"};
                // A file that already has a ":NegativeFile" companion has been handled and is
                // skipped.
                if (!fileSystem.Exists(negativeFileProperties))
                {
                    // The lookup uses the per-layer result manifest (the delta, or the layer's own
                    // manifest on the last pass). Only paths absent from it or marked Delete go on
                    // to be checked.
                    ManifestNode node = manifest.GetNode(path);
                    if (node == null || node.Operation == ManifestOperation.Delete ||
                            node.Operation == ManifestOperation.Delete)
                    {
                        CheckIfShouldCleanup(path);
                    }
                }
            }

            /// <summary>
            /// Cleans up when the path is missing from either manifest, or present in both with
            /// equal meta and data signatures. Only the last two cases add the path to
            /// deletedPaths; a path missing from the newer manifest has nothing to remove from it.
            /// </summary>
            private void CheckIfShouldCleanup(string path)
            {
                ManifestNode newerNode = newerManifest.GetNode(path);
                ManifestNode olderNode = olderManifest.GetNode(path);
                bool doCleanup = false;
                if ((newerNode == null) && (olderNode == null))
                {
                    doCleanup = true;
                    Console.WriteLine("The file '{0}' is missing from both the old and new manifests. Cleaning-up...", path);
                }
                else if (newerNode == null)
                {
                    doCleanup = true;
                    Console.WriteLine("The file '{0}' is missing from the new manifest. Cleaning-up...", path);
                }
                else if (olderNode == null)
                {
                    doCleanup = true;
                    Console.WriteLine("The file '{0}' is missing from the old manifest. Cleaning-up...", path);

                    if (newerNode.Type == EntryType.File)
                    {
                        // Since it will be deleted from the FS, we need to make sure its
                        // deleted from the MF as well. Since we cannot deal with the
                        // manifest while scanning the FS, store the path to handle later.
                        deletedPaths.Add(newerNode.Path);
                    }

                }
                else
                {
                    Signature newerMetaSignature = newerNode.MetaSignature;
                    bool sameMeta = newerMetaSignature.Equals(olderNode.MetaSignature);
                    bool sameData = false;
                    // Data signatures are only compared when both entries are files. For any other
                    // entry type sameData stays false, so the entry is always left alone.
                    if (newerNode.Type == EntryType.File && olderNode.Type == EntryType.File)
                    {
                        sameData = ((FileEntry)newerNode).DataSignature.Equals(((FileEntry)olderNode).DataSignature);
                    }
                    if (sameMeta && sameData)
                    {
                        doCleanup = true;
                        Console.WriteLine("The file '{0}' exists in both new and old manifests, with the same signatures. Cleaning-up...", path);
                        deletedPaths.Add(newerNode.Path);
                    }
                    else
                    {
                        Console.WriteLine("The file '{0}' exists in both new and old manifests, but with different signatures. Same-meta: {1}, same-data: {2}. Leaving file.",
                            path, sameMeta, sameData);
                    }
                }

                if (!readOnly)
                {
                    if (doCleanup)
                    {
                        // The file is replaced rather than truncated: it is deleted, recreated
                        // empty, and given an empty ":NegativeFile" companion that makes
                        // HandleCvdFile skip it on a later scan.
                        fileSystem.DeleteFile(new FileProperties {path = path});

                        // Create an empty file with the same name
                        fileSystem.CreateFile(new FileProperties { path = path }).Dispose();

                        // Create an empty NegativeFile
                        fileSystem.CreateFile(new FileProperties { path = path + ":NegativeFile" }).Dispose();
                    }
                }
            }

            /// <summary>
            /// Plain prefix match against the volume prefixes built in the constructor; the first
            /// match wins.
            /// </summary>
            private bool IsCvdFile(string path)
            {
                bool isCvdFile = false;
                foreach (string volume in volumes)
                {
                    if (path.StartsWith(volume))
                    {
                        isCvdFile = true;
                        break;
                    }
                }

                return isCvdFile;
            }

            public void OnScanEnd()
            {
            }

            /// <summary>
            /// Supplies the scanner's directory listing from the mounted layer.
            /// </summary>
            public IEnumerable<FileEntryInfo> EnumerateEntries(string path)
            {
                return fileSystem.EnumerateDirectoryContents(path);
            }
        }
    }
}
