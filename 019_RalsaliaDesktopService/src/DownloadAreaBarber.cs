/*
 * Removes stale entries from the staging area of each volume named in a manifest. The constructor
 * walks the manifest once and records the volume paths. For every node not marked for deletion, it
 * also records the attributes, size and offline state, keyed by logical path. TrimDownloadAreas
 * translates each volume path and hands ShouldNotTrim to T.Self.ClearDirectoryContents as the
 * per-entry test. ShouldNotTrim maps each staged path back to a logical path and compares the
 * entry on disk with the recorded node. DeleteStreamingAreas is a separate static path that
 * deletes the translated streaming directory of every policy volume, without using any manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common.DataStructures.Utf8Dictionary;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class DownloadAreaBarber
    {
        private const bool trim = false; 
        private const bool dontTrim = true;  
        private readonly ILogger logger = LogFactory.GetLogger(typeof(DownloadAreaBarber));

        /// <summary>
        /// Snapshot of one manifest node, kept after the manifest is enumerated so the per-entry
        /// test needs no second pass over it. For nodes that are not a FileEntry, FileSize stays 0
        /// and IsFile and IsOffline stay false.
        /// </summary>
        private struct ManifestNodeParams
        {
            public FileAttributes Attributes { get; set; }
            public long FileSize { get; set; }
            public bool IsFile { get; set; }
            public bool IsOffline { get; set; }
        }

        IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();
        List<string> volumes = new List<string>();
        /// <summary>
        /// Maps a logical path to its node snapshot. A later node with the same path replaces the
        /// earlier one.
        /// </summary>
        readonly Utf8Dictionary<ManifestNodeParams> pathsInManifest = new Utf8Dictionary<ManifestNodeParams>(false);
        private IPathTranslator pathTranslator;
        private bool isStreamingManifest;

        public static void TrimDownloadAreas(IStreamingManifest manifest, IPathTranslator pathTranslator, bool isStreamingManifest)
        {
            new DownloadAreaBarber(manifest, pathTranslator, isStreamingManifest).TrimDownloadAreas();
        }

        /// <summary>
        /// The manifest is consumed here, so volumes and pathsInManifest are complete before any
        /// trim call.
        /// </summary>
        public DownloadAreaBarber(IStreamingManifest manifest, IPathTranslator pathTranslator, bool isStreamingManifest)
        {
            this.isStreamingManifest = isStreamingManifest;
            this.pathTranslator = pathTranslator;
            CollectPathsFromManifest(manifest);
        }

        void CollectPathsFromManifest(IStreamingManifest manifest)
        {
            foreach (ManifestNode node in manifest)
            {
                // Volumes are recorded before the delete check. A volume node marked for deletion
                // is therefore still trimmed, while its own path stays out of pathsInManifest.
                if (node.Type == EntryType.Volume)
                {
                    volumes.Add(node.Path);
                }

                if (node.Operation == ManifestOperation.Delete)
                {
                    continue;
                }

                ManifestNodeParams nodeParams = new ManifestNodeParams();
                nodeParams.Attributes = node.Attributes;
                FileEntry fileNode = node as FileEntry;
                if (IsFile(fileNode))
                {
                    nodeParams.IsFile = true;
                    nodeParams.FileSize = fileNode.Size;
                    nodeParams.IsOffline = IsOffline(fileNode);
                }
                pathsInManifest[node.Path] = nodeParams;
            }
        }

        bool IsOffline(FileEntry fileNode)
        {
            // A streaming manifest counts every file as offline, whatever its content flags say.
            if (isStreamingManifest)
            {
                return true;
            }

            return ((fileNode.Content & ManifestContent.Offline) != 0);
        }

        static bool IsFile(FileEntry fileNode)
        {
            return (fileNode != null);
        }      

        static bool IsOfflineFile(FileAttributes fileAttributes)
        {
            return ((fileAttributes & FileAttributes.Offline) != 0);
        }       

        public void TrimDownloadAreas()
        {
            foreach (string volume in volumes)
            {
                TrimVolume(volume);
            }
        }

        /// <summary>
        /// Every policy volume is mapped under the StreamingArea prefix, and the resulting
        /// directory is deleted recursively.
        /// </summary>
        public static void DeleteStreamingAreas()
        {
            IPathTranslator pt = T.Self.CreateSkeletonPathTranslator(@"StreamingArea\");
            IContainer container = T.Self.GetContainer();
            foreach (string volume in container.PolicyVolumes)
            {
                DeleteVolume(volume, pt);
            }
        }

        private static void DeleteVolume(string path, IPathTranslator streamingPathTranslator)
        {
            string translated = streamingPathTranslator.TranslatePath(path);
            T.Self.RecursiveDirectoryDelete(translated);
        }

        private void TrimVolume(string path)
        {
            string translatedPath = pathTranslator.TranslatePath(path);
            T.Self.ClearDirectoryContents(translatedPath, ShouldNotTrim);
        }

        /// <summary>
        /// The directory/reparse shape is tested first, so OfflineMatch and its size read run only
        /// when the shapes agree.
        /// </summary>
        bool IsTypeMatch(FileAttributes nodeAttributes, FileAttributes stagingAttributes, string logicalPath, string stagingAreaPath)
        {
            if (!ReparseDirMatch(nodeAttributes, stagingAttributes))
            {
                return false;
            }

            if (!OfflineMatch(logicalPath,stagingAreaPath,nodeAttributes, stagingAttributes))
            {
                return false;
            }

            return true;
        }

        static bool ReparseDirMatch(FileAttributes attributes1, FileAttributes attributes2)
        {
            // Only the Directory (16) and ReparsePoint (1024) bits count. Example: a node of
            // Directory|Archive (48) masks to 16, while a staged Directory|ReparsePoint (1040)
            // masks to 1040, so they differ. Archive and all other bits never affect the result.
            const uint AttributesFilter = (uint)(FileAttributes.ReparsePoint 
                | FileAttributes.Directory);
            uint fa1 = (uint)attributes1 & AttributesFilter;
            uint fa2 = (uint)attributes2 & AttributesFilter;
            return fa1 == fa2;
        }

        /// <summary>
        /// Returns false for a path absent from the manifest or present with a different type.
        /// Returns true when the manifest has the path and either the staged attributes read as
        /// missing or the types match.
        /// </summary>
        public bool ShouldNotTrim(string translatedPath)
        {
            string logicalPath = pathTranslator.ReverseTranslatePath(translatedPath);
            if (!pathsInManifest.ContainsKey(logicalPath))
            {
                logger.TraceFormat("ShouldNotTrim returns false for {0} ({1}) as it does not exist in manifest", logicalPath, translatedPath);
                return false;
            }

            ManifestNodeParams nodeParams = pathsInManifest[logicalPath];
            FileAttributes nodeAttributes = nodeParams.Attributes;
            FileAttributes stagingAttributes = win32FileSystem.GetFileAttributes(translatedPath);

            // Attributes equal to -1 (all bits set) are taken as the entry not existing on disk.
            // That case returns true without any type comparison.
            if (FileDoesNotExistOnDisk(stagingAttributes))
            {
                return true;
            }

            if (IsTypeMatch(nodeAttributes, stagingAttributes,logicalPath, translatedPath))
            {
                return true;
            }

            logger.TraceFormat("ShouldNotTrim returns false for {0} ({1}) due to different types {2} V.S. {3}", 
                logicalPath, translatedPath, nodeAttributes, stagingAttributes);
            return false;
        }

        private bool FileDoesNotExistOnDisk(FileAttributes stagingAttributes)
        {
            return stagingAttributes == (FileAttributes)(-1);
        }

        /// <summary>
        /// The offline state comes from the manifest snapshot on one side and from the
        /// FileAttributes.Offline bit on disk on the other. Unequal states fail, and two online
        /// entries pass without a size check. Two offline entries pass only when the recorded size
        /// equals the size read from disk: 4096 against 4096 passes, 4096 against 0 fails.
        /// </summary>
        private bool OfflineMatch(string logicalPath, string stagingAreaPath, FileAttributes nodeAttributes, FileAttributes stagingAttributes)
        {
            bool nodeIsOffline = IsOfflineFileInManifest(logicalPath);
            bool stagingIsOffline = IsOfflineFile(stagingAttributes);

            if (nodeIsOffline != stagingIsOffline)
            {
                return false;
            }

            if (!nodeIsOffline && !stagingIsOffline)
            {
                return true;
            }

            long nodeSize = pathsInManifest[logicalPath].FileSize;
            long stagingSize = win32FileSystem.GetFileSize(stagingAreaPath);

            if (nodeSize == stagingSize)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// True only for a recorded file whose IsOffline flag is set. Directories, volumes and
        /// unknown paths give false.
        /// </summary>
        private bool IsOfflineFileInManifest(string logicalPath)
        {
            if (pathsInManifest.ContainsKey(logicalPath))
            {
                ManifestNodeParams mnp = pathsInManifest[logicalPath];
                if (mnp.IsOffline)
                {
                    return pathsInManifest[logicalPath].IsFile;
                }
            }
            return false;
        }
    }
}
