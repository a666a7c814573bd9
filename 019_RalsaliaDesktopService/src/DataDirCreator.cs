using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    public class DataDirCreator
    {
        private static ILogger logger = LogFactory.GetLogger(typeof(DataDirCreator));

        private readonly IntPtr leastNoPropogate = T.Self.GetWin32Security().SingleLeastNoPropogateSecurityAttributes;
        private readonly IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();
        private readonly IPathLore pathLore = T.Self.GetPathLore();
        private readonly IConfiguration config = T.Self.GetConfiguration();

        public static void CreateDataDirAreas()
        {
            new DataDirCreator().Go();
        }

        public static void CreateScratchPad()
        {
            new DataDirCreator().CreateScratchPadDirs();
        }

        /// <summary>
        /// Applies the ACLs of each component of the simulated system's config path onto the
        /// scratch pad, from the volume downward.
        /// </summary>
        public static void SetScratchPadAcls()
        {
            // Get the simulated system config directory.
            string targetPad = PathUtils.FullPath(T.Self.GetFutureSystem().SystemDirectory, ("config"));
            T.Self.PreserveOffstageMeta(targetPad, T.Self.GetPathLore().GetPath(SpecialPath.ScratchpadPath));
        }

        /// <summary>
        /// Mirrors security descriptors along the path. For example, "C:\Windows\System32" copies
        /// from "C:", then "C:\Windows", then "C:\Windows\System32" onto offstageAreaPath\C,
        /// \C\Windows, and \C\Windows\System32. The volume goes first, so parents exist before
        /// their children. path[0] must be the bare drive letter.
        /// </summary>
        public static void PreserveOffstageMeta(string realPath, string offstageAreaPath)
        {
            logger.DebugFormat("PreserveOffstageMeta realPath={0}, offstageAreaPath={1}", realPath, offstageAreaPath);
            
            var path = PathUtils.Split(realPath);
            IPathTranslator translator = T.Self.CreateStagingAreaDemux(true);
            //  Copy the volume first
            string target = PathUtils.FullPath(offstageAreaPath, path[0]);
            string source = path[0] + ':';
            CopyMetaData(translator, source, target);
            for (int i = 1; i < path.Length; i++)
            {
                source = PathUtils.FullPath(source, path[i]);
                target = PathUtils.FullPath(target, path[i]);
                CopyMetaData(translator, source, target);
            }
        }

        /// <summary>
        /// The descriptor is read from the translated location and then specialized to the future
        /// system's machine SID before it is written to the target.
        /// </summary>
        private static void CopyMetaData(IPathTranslator demux, string logical, string target)
        {
            string actual = demux.TranslatePath(logical);
            logger.TraceFormat("CopyMetaData logical={0}, actual={1}, target={2}", logical, actual, target);
            var metadata = T.Self.GetNativeFileOpener().GetMetadata(actual, false);
            T.Self.GetWin32Security().SpecializeAndSetFileSecurity(
                target,
                metadata.SecurityBuffer,
                T.Self.GetFutureSystem().MachineSid
            );
        }

        private void Go()
        {
            // Create specialized areas based on the active policy
            // (E.g. under C: create StagingArea, StreamingArea, EvictedDirectories and FileRestoreArea).
            ICollection<String> volumes = T.Self.GetContainer().PolicyVolumes;

            foreach (String volume in volumes)
            {
                CreateForVolume(volume);
            }

            CreateLocalDriverLibrary();
        }

        private void CreateLocalDriverLibrary()
        {
            // Create the Windows DriverLibrary.
            string driverStore = PathUtils.FullPath(pathLore.GetPath(SpecialPath.WindowsDir), "WDL");
            win32FileSystem.CreateDirectory(driverStore);
        }

        private void CreateScratchPadDirs()
        {
            // All the hives needs to be unloaded, otherwise we won't be able to delete their
            // associated files.
            // This is only called the refresh, so it won't be called at startup where the
            // hive may not exist/mounted.
            T.Self.UnloadAllMirageHives();

            // Delete the previous (if any) scratch pad area, since it may contain files that
            // existed in users accounts. Specifically profile images saved as the bitmap (.bmp) 
            // format, for login sessions that aren't cached.
            // This helps delete stale (outdated) and expired content.
            T.Self.RecursiveDirectoryDelete(pathLore.GetPath(SpecialPath.ScratchpadPath));
            // Create a scratch area for temporary files (e.g. during a system sandboxed session).
            CreateDirAndCompressIfNeeded(pathLore.GetPath(SpecialPath.ScratchpadRoot),  leastNoPropogate);
        }

        private void CreateForVolume(string volume)
        {
            // Create the \Ralsalia Volume Information directory on the root of the drive, and
            // return it's path.
            string dataDir = CreateVolumeDataDir(volume);
            CreateAreas(dataDir);
            // Runs after CreateAreas, because it enumerates the StagingArea that CreateAreas
            // makes.
            CreateStagingAreasPerImage(dataDir);
        }

        private string CreateVolumeDataDir(string volume)
        {
            char driveLetter = PathUtils.PathVolumeLetter(volume);
            return T.Self.CreateDataDirRoot(driveLetter);
        }

        private void CreateAreas(string dataDir)
        {
            string[] areas = new[] {"StagingArea", "StreamingArea", "FileRestoreArea", "EvictedDirectories"};

            foreach (string dirName in areas)
            {
                string path = PathUtils.FullPath(dataDir, dirName);
                CreateDirAndCompressIfNeeded(path,  leastNoPropogate);
            }
        }

        private void CreateStagingAreasPerImage(string dataDir)
        {
            string dir = PathUtils.FullPath(dataDir, "StagingArea");
            // Existing subdirectories are collected first. Any left after the prefetch images are
            // removed from the set are stale and get deleted.
            HashSet<string> subdirs = CollectSubdirs(dir);
            List<ImageInfo> prefetchImages = T.Self.GetManifestCatalog().PrefetchImages;
            if (prefetchImages == null)
            {
                // With no prefetch list, nothing is created or cleaned, so stale image areas
                // survive.
                return;
            }

            foreach (ImageInfo image in prefetchImages)
            {
                string path = PathUtils.FullPath(dir, T.Self.GetImageAreaName(image));
                CreateDirAndCompressIfNeeded(path, leastNoPropogate);
                // Removal matches only because both sides are built with the same
                // PathUtils.FullPath(dir, name) and the set ignores case.
                subdirs.Remove(path);
            }

            // Clean extra image directories that are left from previously applied images that no longer exist.
            CleanExtraImageAreas(subdirs);
        }

        private HashSet<string> CollectSubdirs(string parent)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var dirEnumerable = T.Self.GetDirectoryEnumerable(parent, "*");
            foreach (var file in dirEnumerable)
            {
                set.Add(PathUtils.FullPath(parent, file.cFileName));
            }
            return set;
        }

        private void CleanExtraImageAreas(IEnumerable<string> paths)
        {
            foreach (string dir in paths)
            {
                T.Self.RecursiveDirectoryDelete(dir);
            }
        }

        private void CreateDirAndCompressIfNeeded(string path,  IntPtr securityAttributes)
        {
            // Configuration is read on every call, so a change applies to the next directory
            // created.
            bool shouldCompress = config.GetConfigBool("compressDataDir");
            win32FileSystem.CreateDirectoryAndSetCompression(path, securityAttributes, shouldCompress);
        }

        public static string CreateDataDirRoot(char driveLetter)
        {
            string rootFolder = PathUtils.VolumizeLetter(driveLetter);
            // The trailing backslash marks the result as a directory path for the callers that
            // append to it.
            string path = PathUtils.FullPath(rootFolder, "Ralsalia Volume Information") + '\\';
            logger.DebugFormat("Creating data directory {0}", path);
            CreateLeastSecurityDirectoryWithAttributes(path);
            SetDaclIfNeeded(path);
            return path;
        }

        private static void CreateLeastSecurityDirectoryWithAttributes(string dataDir)
        {
            IWin32FileSystem fs = T.Self.GetWin32FileSystem();
            IntPtr leastSecurity = T.Self.GetWin32Security().GetLeastSecurityAttributes();
            fs.CreateDirectory(dataDir, leastSecurity);
            fs.SetFileAttributes(dataDir, System.IO.FileAttributes.Hidden | System.IO.FileAttributes.System);
        }
        

        /// <summary>
        /// The DACL is only written when the existing one is not already the least-security DACL,
        /// so repeat runs leave the directory untouched.
        /// </summary>
        private static void SetDaclIfNeeded(string dataDir)
        {
            // Provide least security access dacl and set it if needed
            IWin32Security sec = T.Self.GetWin32Security();

            if (sec.HasLeastSecurity(dataDir))
            {
                return;
            }

            logger.InfoFormat("Setting Least DACL on dataDir={0}", dataDir);
            sec.SetFileAcl(dataDir, sec.GetLeastDacl());
        }
    }

    [Serializable]
    public class DebugConfig
    {
        // fake identifiers for debugging.
        public string FakeUUID;
        public string FakeBIOS;
        public string FakeMAC;
        public string FakeMachineName;
    }
}
