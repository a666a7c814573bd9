/*
 * Plans, through the commit's IPivotDrafter, which files and directories are deleted or moved into
 * an eviction directory after boot. On startup it clears the eviction directories again.
 * Pre-commit and restoring user data both run Evict. Evict first fills the fields from the future
 * system and the commit parameters, then applies three tiers: work for every operation, work for
 * image operations and restores, and work for DownloadImage and Rebase only. The fields are
 * refilled on each call, so SetupPaths and CopyFromCommitParams must run before any eviction step.
 * Startup clears the per-volume eviction directory on every policy volume.
 */
using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims {
    public class EvictionShim : IOnPreCommit, IOnStartup, IOnRestoreUserData {
        private static ILogger logger = LogFactory.GetLogger(typeof(EvictionShim));

        private IPivotDrafter pivotDrafter;
        private IMacroExpander cvdMacroExpander;
        private string system32Path;
        private string windowsPath;
        /// <summary>
        /// Read once in the constructor from path lore and used as the target of EvictDirectory.
        /// The per-volume directories that are created and cleared are built by EvictionDirPath
        /// instead.
        /// </summary>
        private string evictedDirsPath;
        private string catrootPath;
        private IStreamingManifest deltaManifest;
        private CommitOperation operation;
        private string loadedMergedSoftwareHive;
        private IPathTranslator pathTranslator;
        /// <summary>
        /// bouncer, steward and biManifest are set only on the DownloadImage and Rebase path, which
        /// is where PlaceDirectoryUnderWindows uses them.
        /// </summary>
        private IHardLinkBouncer bouncer;
        private IHardLinkSteward steward;
        private IStreamingManifest biManifest;

        public void OnPreCommit(CommitParameters commitParameters) {
            Evict(commitParameters);
        }

        public void OnRestoreUserData(CommitParameters commitParameters) {
            Evict(commitParameters);
        }

        public void OnStartup(IStartupReport startupReport) {
            DeleteEvictedDirectoriesContent();
        }

        public EvictionShim() {
            evictedDirsPath = T.Self.GetPathLore().GetPath(SpecialPath.EvictionDir);
        }

        private void SetupPaths() {
            IFutureSystem futureSystem = T.Self.GetFutureSystem();
            system32Path = futureSystem.SystemDirectory;
            // For "C:\Windows\System32", this gives "C:\Windows" and a catroot of
            // "C:\Windows\System32\catroot".
            windowsPath = PathUtils.DirName(system32Path);
            catrootPath = PathUtils.FullPath(system32Path, "catroot");
        }

        private void DeleteEvictedDirectoriesContent() {
            foreach (string path in T.Self.GetContainer().PolicyVolumes) {
                DeleteEvictionDirContent(path);
            }
        }

        private void CreateEvictedDirsFolder() {
            foreach (string path in T.Self.GetContainer().PolicyVolumes) {
                CreateEvictionDir(path);
            }
        }

        private void CreateEvictionDir(string volume) {
            string evictDirPath = EvictionDirPath(volume);
            logger.DebugFormat("Creating eviction directory {0}", evictDirPath);
            T.Self.GetWin32FileSystem().CreateDirectory(evictDirPath);
        }

        private void DeleteEvictionDirContent(string volume) {
            string evictDirPath = EvictionDirPath(volume);
            logger.DebugFormat("Deleting content of evicted directories from {0}", evictDirPath);
            SafeClearDirectoryContents(evictDirPath);
        }

        /// <summary>
        /// A failure is logged and swallowed, so a volume that cannot be cleared does not stop the
        /// other volumes or startup.
        /// </summary>
        private void SafeClearDirectoryContents(string path) {
            try {
                T.Self.ClearDirectoryContents(path);
            } catch (System.Exception e) {
                logger.WarnFormat("Failed deleting content of {0}: {1}", path, e);
            }
        }

        private string EvictionDirPath(string volume) {
            // Example: volume "D:" gives "D:\Ralsalia Volume Information\EvictedDirectories".
            return string.Format(@"{0}\{1}\{2}", volume, "Ralsalia Volume Information", "EvictedDirectories");
        }

        private void Evict(CommitParameters commitParameters) {
            SetupPaths();
            CopyFromCommitParams(commitParameters);
            EvictForAllOperations();
            EvictForImageOperationsAndRestore(commitParameters);
            EvictForRebaseAndDownloadImage(commitParameters);
        }

        private void EvictForAllOperations() {
            // The per-volume eviction directories are created on every commit, before anything is
            // moved.
            CreateEvictedDirsFolder();
            EvictSignatureCacheDir();
        }

        private void EvictForImageOperationsAndRestore(CommitParameters commitParameters) {
            if (!commitParameters.IsImageOperation() && !IsRestore(commitParameters)) {
                return;
            }

            EvictCatroot2IfNeeded();
            EvictCatrootTimeStamps();
            // bootcat.cache is kept when the hive is an XP hive.
            if (!T.Self.IsXpHive(loadedMergedSoftwareHive)) {
                EvictBootCatCache();
            }
        }

        private bool IsRestore(CommitParameters commitParameters) {
            return commitParameters.Operation == CommitOperation.Restore;
        }

        private void EvictForRebaseAndDownloadImage(CommitParameters commitParameters) {
            // Reads the operation field, which CopyFromCommitParams set from the same parameters.
            if (operation != CommitOperation.DownloadImage && operation != CommitOperation.Rebase) {
                return;
            }

            bouncer = commitParameters.ManifestCatalog.DeltaHardLinkBouncer;
            steward = commitParameters.ManifestCatalog.DeltaHardLinkSteward;
            // Takes the manifest of the container's pending base image, which
            // PlaceDirectoryUnderWindows uses as the source layout.
            GetBiManifest(commitParameters.ManifestCatalog);

            EvictOutlookPluginCacheFiles();
            // Rebase always places both directories; DownloadImage places them only when the
            // catalog has a change-set image.
            if (ShouldPlaceDirectories(operation, commitParameters.ManifestCatalog)) {
                PlaceDirectoryUnderWindows("SoftwareDistribution");
                PlaceDirectoryUnderWindows("servicing");
            }
        }

        private void CopyFromCommitParams(CommitParameters commitParameters) {
            pivotDrafter = commitParameters.PivotDrafter;
            cvdMacroExpander = commitParameters.ManifestCatalog.CvdMacroExpander;
            deltaManifest = commitParameters.ManifestCatalog.DeltaManifest;
            operation = commitParameters.Operation;
            pathTranslator = commitParameters.FuturePathTranslator;
            loadedMergedSoftwareHive = commitParameters.LoadedMergedSoftwareHive;
        }

        private bool ShouldPlaceDirectories(CommitOperation operation, IManifestCatalog catalog) {
            if (operation == CommitOperation.Rebase) {
                return true;
            }

            return catalog.ImageIngredients.ChangeSetImage != null;
        }

        /// <summary>
        /// True when the delta manifest has any file under catroot whose name is not TimeStamp.
        /// Directory entries and timestamp files alone count as no change.
        /// </summary>
        private bool CatrootHasChanges() {
            foreach (ManifestNode node in deltaManifest) {
                if (node.Type == EntryType.File && PathUtils.IsChild(node.Path, catrootPath) &&
                    !IsTimeStampFile(node.Name)) {
                    return true;
                }
            }

            return false;
        }

        private bool IsTimeStampFile(string fileName) {
            return string.Compare(fileName, "TimeStamp", System.StringComparison.OrdinalIgnoreCase) == 0;
        }

        // Cache is located at %windir%\System32\CodeIntegrity\bootcat.cache
        private void EvictBootCatCache() {
            string bootCatFilePath = PathUtils.FullPath(
                system32Path, @"CodeIntegrity\bootcat.cache");

            EvictFile(bootCatFilePath);
        }

        // Kill the Outlook plugin cache. We do this for image update and rebase.
        private void EvictOutlookPluginCacheFiles() {
            // The macro can expand to several paths or to none, and each path found is scheduled
            // for deletion.
            string[] possibleExtendDatFiles = cvdMacroExpander.Expand(@"%anyuserlocalappdata%\Microsoft\Outlook\extend.dat");
            foreach (string extendDatFile in possibleExtendDatFiles) {
                EvictFile(extendDatFile);
            }
        }

        private void EvictCatrootTimeStamps() {
            // Schedules system32\catroot\<subfolder>\TimeStamp for deletion for each entry of
            // Constants.CatrootSubFolders.
            foreach (string childName in Constants.CatrootSubFolders) {
                EvictFile(PathUtils.FullPath(system32Path, @"catroot", childName, "TimeStamp"));
            }
        }

        private void EvictCatroot2IfNeeded() {
            // catroot2 is kept only when all three hold: an XP hive, a DownloadImage operation,
            // and no catroot file changes. Otherwise it is moved aside and CheckCatroot is set to
            // true in the merged software hive.
            if (T.Self.IsXpHive(loadedMergedSoftwareHive) && operation == CommitOperation.DownloadImage &&
               !CatrootHasChanges()) {
                logger.DebugFormat("Not evicting catroot2 since there are no changes to catroot");
                return;
            }
            EvictDirectory(system32Path, "catroot2");
            SetCheckCatroot();
        }

        private void SetCheckCatroot() {
            const bool checkCatroot = true;
            T.Self.SetVolatileConfigurationBoolValue("CheckCatroot",
                checkCatroot, loadedMergedSoftwareHive);
        }

        private void EvictDirectory(string path, string dirName) {
            string evictDirPath = PathUtils.FullPath(evictedDirsPath, dirName + T.Self.Random());
            string sourcePath = PathUtils.FullPath(path, dirName);
            logger.InfoFormat("Evicting directory {0} -> {1}", sourcePath, evictDirPath);
            pivotDrafter.MoveDirAfterBoot(sourcePath, evictDirPath);
        }

        private void EvictFile(string path) {
            logger.InfoFormat("Scheduling file deletion {0}", path);
            // Only schedules the deletion through the pivot drafter; nothing is removed now.
            pivotDrafter.DeleteAfterBoot(path);
        }

        private void GetBiManifest(IManifestCatalog catalog) {
            ImageIdentifier biId = T.Self.GetContainer().ServerCvd.PendingBaseImageIdentifier;
            biManifest = catalog.GetImageManifest(biId);
        }

        private void PlaceDirectoryUnderWindows(string suffix) {
            string path = PathUtils.FullPath(windowsPath, suffix);
            T.Self.PlaceDirectoryFromManifest(path, biManifest, bouncer, steward, pivotDrafter, pathTranslator);
        }

        private void EvictSignatureCacheDir() {
            // Runs for every operation, moving signature_cache out of the data directory.
            EvictDirectory(T.Self.GetPathLore().GetPath(SpecialPath.DataDir), "signature_cache");
        }
    }
}
