/*
 * Maps normalized image file ids to one existing file under the LogBook root, so LogBook can
 * hard-link a new manifest or hard-link store to a copy already logged instead of writing it
 * again. Build rescans every file whose name contains _Image_ and turns duplicates found during
 * the scan into hard links, while CreateHardLinkIfIndexed is the lookup LogBook calls before a
 * write. The map stays null until the first Build, and both entry points that touch the disk
 * swallow exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    class LogBookIndex
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(LogBookIndex));

        public void Build()
        {
            try
            {
                logger.Debug("Build");
                UnsafeBuildLogBookIndex();
            }
            catch (Exception e)
            {
                logger.DebugFormat("Build: Failed to build LogBook index. Error: {0}", e.Message);
            }
        }

        private void UnsafeBuildLogBookIndex()
        {
            // A new map replaces the old one, so entries for moved or deleted files disappear on
            // every rebuild; keys are compared without regard to case.
            imageFileIdToPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            DirectoryInfo logbookPathInfo = new DirectoryInfo(T.Self.GetPathLore().GetPath(SpecialPath.LogBookPath));
            FileInfo[] allImageFileInfos = logbookPathInfo.GetFiles("*_Image_*", SearchOption.AllDirectories);
            AddImageFilesToDictionary(allImageFileInfos);
        }

        private void AddImageFilesToDictionary(FileInfo[] files)
        {
            foreach (var fileInfo in files)
            {
                // A file whose id already maps to another existing file is replaced by a hard link
                // to that file and is not added, so the first file found for an id stays the
                // target; an exception here ends the whole build and leaves the map partly filled.
                if (UnsafeCreateHardLinkIfIndexed(fileInfo.FullName))
                {
                    continue;
                }
                string normalizedId = GetNormalizedImageFileId(fileInfo.Name);
                imageFileIdToPath[normalizedId] = fileInfo.FullName;
            }
        }

        /// <summary>
        /// Keeps only the part from _Image_ through _Manifest or _HardLinkStore and drops the role
        /// prefix; for example Commit_NewBI_Image_X_0123456789abcdef_Manifest.bin gives
        /// _Image_X_0123456789abcdef_Manifest, the same id as
        /// Commit_OldBI_Image_X_0123456789abcdef_Manifest.bin.
        /// </summary>
        public string GetNormalizedImageFileId(string filename)
        {
            string fileIdInManifestName = GetRegexMatch(manifestFileNameRegex, filename);
            if (fileIdInManifestName != null)
            {
                return fileIdInManifestName;
            }
            string fileIdInHardlinkStoreName = GetRegexMatch(hardlinkStoreFileNameRegex, filename);
            if (fileIdInHardlinkStoreName != null)
            {
                return fileIdInHardlinkStoreName;
            }            
            // Names matching neither pattern are keyed by the whole file name, so they match only
            // an indexed file with that exact name.
            return filename; // Fallback: just return filename.
        }

        private string GetRegexMatch(Regex regex, string fileName)
        {
            Match match = regex.Match(fileName);
            string id = match.Groups["id"].Value;
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            return id;  
        }

        public bool CreateHardLinkIfIndexed(string fullPath)
        {
            try
            {
                return UnsafeCreateHardLinkIfIndexed(fullPath);
            }
            catch (Exception e)
            {
                logger.TraceFormat("CreateHardLinkIfIndexed failed to create hard link: {0}", e.Message);
                return false;
            }
        }

        private bool UnsafeCreateHardLinkIfIndexed(string fullPath)
        {
            string pathInIndex = GetIndexedImageFilePath(fullPath);
            if (pathInIndex == null)
            {
                return false;
            }
            // The target is the indexed file itself; returning true makes callers skip the write.
            if (string.Equals(pathInIndex, fullPath, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            CreateHardLink(pathInIndex, fullPath);

            logger.TraceFormat("Created hard link: {0} -> {1}", pathInIndex, fullPath);
            return true;
        }

        private static void CreateHardLink(string pathInIndex, string fullPath)
        {
            // Do not mind if target file exists, overwrite...
            IWin32FileSystem fileSystem = T.Self.GetWin32FileSystem();
            fileSystem.DeleteFile(fullPath);
            fileSystem.MakeHardLink(pathInIndex, fullPath);
        }

        private string GetIndexedImageFilePath(string tagetFile)
        {
            if (imageFileIdToPath == null)
            {
                return null;
            }
            string targetFilename = PathUtils.FileName(tagetFile);
            string normalizedId = GetNormalizedImageFileId(targetFilename);
            if (!imageFileIdToPath.ContainsKey(normalizedId))
            {
                return null;
            }
            string logicalPath = imageFileIdToPath[normalizedId];
            // Drops entries whose file was removed after the last Build, for example by
            // RemoveLastLogCapsule.
            if (!File.Exists(logicalPath))
            {
                return null;
            }
            return logicalPath;
        }

        private Regex manifestFileNameRegex = new Regex(@".*(?<id>_Image_.*_Manifest)\.bin", RegexOptions.Compiled);
        private Regex hardlinkStoreFileNameRegex = new Regex(@".*(?<id>_Image_.*_HardLinkStore)\.xml", RegexOptions.Compiled);
        private Dictionary<string, string> imageFileIdToPath;
    }
}
