/*
 * Chooses, for each file in the manifest's highest-wins area, which image's staged copy supplies
 * it. Reset must run first: it creates the path table and builds the sieve predicate that
 * AddCandidate and IsInHighestWinsArea depend on. AddCandidate records, per file path and image,
 * the staged file's product version and the manifest modification time. GetHighestStagingPath
 * picks the image with the greatest version, using time as the tie-break, and maps the path
 * through that image's skeleton translator. During provisioning or image download it returns null
 * instead when the copy in the VSS snapshot is strictly newer. GetFilesToRescan lists every path
 * that received a candidate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using static Ralsalia.Desktop.Common.UtilityWrapper;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.DesktopUtils;

namespace Ralsalia.Desktop.Service
{
    public class FileCoronation : IFileCoronation
    {
        /// <summary>
        /// Ordering key for one candidate: the product version first, then the modification time.
        /// The parameterless constructor gives version 0 and time 0, the lowest possible value.
        /// </summary>
        private class PeVersion
        {
            public ulong ProductVersion;
            public FILETIME ModificationTime;

            public PeVersion(ulong productVersion, FILETIME modificationTime)
            {
                ProductVersion = productVersion;
                ModificationTime = modificationTime;
            }

            public PeVersion()
                : this(0, new FILETIME() {
                    dwHighDateTime = 0,
                    dwLowDateTime = 0
                })
            {
            }

            public static int Compare(PeVersion x, PeVersion y)
            {
                if (x.ProductVersion == y.ProductVersion)
                {
                    return CompareTime(x.ModificationTime, y.ModificationTime);
                }
                return x.ProductVersion > y.ProductVersion ? 1 : -1;
            }

            public static int CompareTime(FILETIME x, FILETIME y)
            {
                if (x.dwHighDateTime != y.dwHighDateTime)
                {
                    // FILETIME halves are signed ints, so they are compared as uint. Otherwise a
                    // half with its top bit set, such as -1 (0xFFFFFFFF), would wrongly sort below
                    // smaller values. The low half only decides when the high halves tie.
                    return CompareIntAsUint(x.dwHighDateTime, y.dwHighDateTime);
                }
                return CompareIntAsUint(x.dwLowDateTime, y.dwLowDateTime);
            }

            public static int CompareIntAsUint(int x, int y)
            {
                if (x == y)
                {
                    return 0;
                }
                return (uint)x > (uint)y ? 1 : -1;
            }
        }

        /// <summary>
        /// Table of node (file) paths to maps of image names to IMAGE_VERSION records.
        /// </summary>
        private Dictionary<string, Dictionary<ImageInfo , PeVersion>> fileVersions;
        private readonly ILogger logger = LogFactory.GetLogger(typeof (FileCoronation));
        /// <summary>
        /// Set by Reset. Until then it is null, and IsInHighestWinsArea throws
        /// NullReferenceException.
        /// </summary>
        private ISievePredicate highestWinsPredicate;
        IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();

        public FileCoronation()
        {
        }

        public void Reset()
        {
            // Case-insensitive keys let paths differing only in case share one entry, and let
            // MaxVersion's lower-cased lookup find mixed-case paths.
            fileVersions = new Dictionary<string, Dictionary<ImageInfo, PeVersion>>(StringComparer.OrdinalIgnoreCase);
            BuildHighestWinsPredicate();
        }

        public void AddCandidate(ManifestNode node, string stagingPath, ImageInfo imageInfo)
        {
            if (!IsInHighestWinsArea(node))
            {
                return;
            }
            var path = node.Path;
            // The version comes from the staged copy; a file that has no readable version counts
            // as 0.
            var version = SafeGetFileVersion(stagingPath);
            var modificationTime = node.ModifyTime;
            if (!fileVersions.ContainsKey(path))
            {
                fileVersions[path]= new Dictionary<ImageInfo, PeVersion>() ;
            }
            // A second candidate for the same path and image overwrites the first one.
            fileVersions[path][imageInfo] = new PeVersion(version, modificationTime);
            logger.DebugFormat("Adding highest-wins candidate: {0}, version: 0x{1:x}, image: {2}\n", path, version, imageInfo);
        }

        private ulong SafeGetFileVersion(string stagingPath)
        {
            try
            {
                return T.Self.GetFileVersion(stagingPath);
            }
            catch (UtilityWrapperException e)
            {
                // Both error codes mean the file simply has no version data, so it is traced
                // rather than warned. Either way the result is 0.
                if (FileHasNoVersion(e))
                {
                    logger.TraceFormat("Failed getting file version of {0} : {1}", stagingPath, e.Message);
                }
                else
                {
                    logger.WarnFormat("Failed getting file version of {0} : {1}", stagingPath, e.Message);
                }
                return 0;
            }
        }

        private bool FileHasNoVersion(UtilityWrapperException e)
        {
            return e.LastError == 1812 || // "Version resources not found
                   e.LastError == 1813;   // "Version resource type not found"
        }

        private void BuildHighestWinsPredicate()
        {
            IManifestCatalog manifestCatalog = T.Self.GetManifestCatalog();
            DesktopPolicy policy = T.Self.GetContainer().Policy;
            // The predicate reflects the macro expander and container policy as they are at Reset
            // time.
            highestWinsPredicate = T.Self.CreateSievePredicate(manifestCatalog.CvdMacroExpander,
                                                          MachineSieveType.HighestWins, policy);
        }

        public bool IsInHighestWinsArea(ManifestNode node)
        {
            if (node.Type != EntryType.File)
            {
                return false;
            }
            return highestWinsPredicate.IsFileInSieve(node);
        }

        public string GetHighestStagingPath(ManifestNode node)
        {
            var highest = GetHighestVersion(node);
            if (highest == null)
            {
                return null;
            }
            var highestPath = TranslatePath(node.Path, highest);
            logger.DebugFormat("Highest path: {0}, image: {1}\n", highestPath, highest);
            return highestPath;
        }

        private ImageInfo GetHighestVersion(ManifestNode node)
        {
            ImageInfo highestImageInfo;
            // The path must have been given to AddCandidate since the last Reset, or the
            // dictionary lookup throws KeyNotFoundException.
            PeVersion max = MaxVersion(node, out highestImageInfo);
            // The local file competes only while the state is Provisioning or DownloadImage.
            if (IsDownloadImageOperation() && LocalIsHigher(node, max))
            {
                return null;
            }
            return highestImageInfo;
        }

        private bool LocalIsHigher(ManifestNode node, PeVersion highestVersion)
        {
            IVssSnapshot vss = T.Self.GetVssSnapshot();
            var pathInVss = vss.TranslatePath(node.Path.ToLowerInvariant());
            // With no local copy in the snapshot, the staged candidate wins.
            if (!win32FileSystem.FileExists(pathInVss))
            {
                return false;
            }
            var localVersion = GetLocalVersion(pathInVss);
            // A strict comparison, so on a tie the staged copy is still chosen.
            return PeVersion.Compare(highestVersion, localVersion) < 0;
        }

        private PeVersion MaxVersion(ManifestNode node, out ImageInfo highestImageInfo)
        {
            var imageToVersionMap = fileVersions[node.Path.ToLowerInvariant()];
            // Because the start is the lowest value and the test uses >=, any candidate replaces
            // it. highestImageInfo is therefore non-null whenever the map has entries. Among equal
            // candidates, the last one enumerated wins. Example: A (version 2, time t1) and B
            // (version 2, later t2) gives B.
            PeVersion max = new PeVersion();
            highestImageInfo = null;
            foreach (var currImageInfo in imageToVersionMap.Keys)
            {
                if (PeVersion.Compare(imageToVersionMap[currImageInfo], max) >= 0)
                {
                    max = imageToVersionMap[currImageInfo];
                    highestImageInfo = currImageInfo;
                }
            }
            return max;
        }

        private PeVersion GetLocalVersion(string pathInVss)
        {
            ulong version = SafeGetFileVersion(pathInVss);
            FILETIME modificationTime = SafeGetFileTime(pathInVss);
            return new PeVersion(version, modificationTime);
        }

        private FILETIME SafeGetFileTime(string path)
        {
            try
            {
                FILETIME atime;
                FILETIME wtime;
                win32FileSystem.GetFileTime(path, out atime, out wtime);
                // The last write time is used, not the access time, so it compares against the
                // manifest's ModifyTime.
                return wtime;
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed getting file time of {0} : {1}", path, e.Message);
                // A zero time makes the local copy lose any version tie.
                return new FILETIME() {dwHighDateTime = 0, dwLowDateTime = 0};
            }
        }

        private string TranslatePath(string realPath, ImageInfo imageInfo)
        {
            IPathTranslator translator = T.Self.CreateSkeletonPathTranslator(imageInfo);
            return translator.TranslatePath(realPath);
        }

        private bool IsDownloadImageOperation()
        {
            DesktopState state = T.Self.GetMarquee().State;
            switch (state)
            {
                case DesktopState.Provisioning:
                case DesktopState.DownloadImage:
                    return true;
                default:
                    return false;
            }
        }

        public string[] GetFilesToRescan()
        {
            // Keys keep the case they had when first added.
            List<string> filesToRescan = new List<string>(fileVersions.Keys);
            return filesToRescan.ToArray();
        }
    }
}
