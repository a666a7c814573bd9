/*
 * Copies third-party driver packages (the non-empty oem*.inf files in the Windows inf folder,
 * their .pnf files and their catalogs) into a driver store under the data directory, and moves
 * that store into place when an image is committed. Each entry point calls SetupPaths first,
 * because every other method reads the path fields it fills. Before layer recording a snapshot
 * goes to MiragePreInf; after recording MirageInf is rebuilt and files unchanged since the
 * snapshot are deleted. On an XP commit the store is scheduled to move into the Windows folder and
 * a volatile flag is set; OnStartup sees that flag, copies the folder back into the data
 * directory, installs configured virtual devices and clears the flag. On other systems each .cat
 * file is scheduled to move into the catalog folder under a signature-based name, and the store is
 * moved to the eviction directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Desktop.Common;
using static Ralsalia.Desktop.Common.UtilityWrapper;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    public class OemInfShim : IOnPreLayerRecording, IOnPostLayerRecording, IOnPrepareUpload, IOnPreCommit, IOnStartup
    {
        /// <summary>
        /// Win32 code for a missing file; LogFailedCopyingFile logs copy failures with this code at
        /// debug level instead of as warnings, so a missing .pnf or catalog stays quiet.
        /// </summary>
        private const uint ErrorFileNotFound = 2;

        private static readonly ILogger logger = LogFactory.GetLogger(typeof (OemInfShim));

        private readonly IWin32FileSystem win32 = T.Self.GetWin32FileSystem();
        /// <summary>
        /// These path fields stay null until SetupPaths runs, so no other method may run before it.
        /// </summary>
        private string infFolderPath;
        private string mirageInfInDataDir;
        private string miragePreInfInDataDir;
        private string evictedMirageInfDir;
        private string mirageInfDir;
        private string catalogPath;
        /// <summary>
        /// Keys are matched against the end of inf file names, and values are the hardware ids
        /// passed to InstallVirtualDevice; this stays null until SetupVirtualDevices loads it.
        /// </summary>
        private Dictionary<string, string> infFileNameToHardwareIdConfig;

        public void OnPreLayerRecording()
        {
            logger.DebugFormat("OemInfShim.OnPreLayerRecording ");

            PreLayerRecording();
        }

        public void OnPostLayerRecording()
        {
            logger.DebugFormat("OemInfShim.OnPostLayerRecording ");

            PostLayerRecording();
        }

        public void OnPrepareUpload(bool isReferenceMachine)
        {
            logger.DebugFormat("OemInfShim.OnPrepareUpload (Is Reference Machine: {0})", isReferenceMachine);

            // Only a reference machine builds the store before upload; every other machine returns
            // at once.
            if (!isReferenceMachine)
            {
                return;
            }

            PrepareUpload();
        }

        public void OnPreCommit(CommitParameters commitParameters)
        {
            logger.DebugFormat("OemInfShim.OnPreCommit ({0})", commitParameters.Operation);
            if (!commitParameters.IsImageOperation())
            {
                return;
            }

            Go(commitParameters);
        }

        public void OnStartup(IStartupReport startupReport)
        {
            // The flag is set by HandleXp during an XP image commit, so a normal startup does
            // nothing here.
            if (!T.Self.GetVolatileConfiguration().GetBoolValue("NeedToCopyMirageInfDir", false))
            {
                return;
            }

            logger.DebugFormat("OemInfShim.OnStartup {0}", startupReport);

            Startup();
        }

        private void Startup()
        {
            var systemPath = T.Self.GetFolderPath(Environment.SpecialFolder.System);

            SetupPaths(systemPath);

            // The data-directory store is emptied before the copy, so it ends up holding only what
            // the Windows MirageInf folder holds.
            RecreateDirectory(mirageInfInDataDir);

            CopyWindowsInfFilesToDir(mirageInfInDataDir);

            InstallVirtualDevices();

            // The flag is cleared last, so if any earlier step throws, it stays set.
            RemoveNeedToCopyFlag();
        }

        private void InstallVirtualDevices()
        {
            SetupVirtualDevices();

            InstallSupportedVirtualDevices();
        }

        private void InstallSupportedVirtualDevices()
        {
            // Only *.inf entries are candidates; the .pnf and .cat files beside them are ignored
            // here.
            var mirageInfFiles = T.Self.GetDirectoryEnumerable(mirageInfDir, "*.inf");

            foreach (var mirageInfFile in mirageInfFiles)
            {
                InstallVirtualDeviceIfSupportedAndNeeded(mirageInfFile.cFileName);
            }
        }

        private void InstallVirtualDeviceIfSupportedAndNeeded(string infFile)
        {
            string catalogInfFile;

            var needToInstall = VirtualDeviceToInstall(infFile, out catalogInfFile);

            if (!needToInstall)
            {
                return;
            }

            // DeviceInstalled is asked about the matched key without its extension, while the
            // install call gets the full path of the file under the Windows MirageInf folder.
            var deviceInf = PathUtils.RemoveExtension(catalogInfFile);

            if (T.Self.DeviceInstalled(deviceInf))
            {
                return;
            }

            var fullInfPath = PathUtils.FullPath(mirageInfDir, infFile);

            T.Self.InstallVirtualDevice(fullInfPath, infFileNameToHardwareIdConfig[catalogInfFile]);
        }

        /// <summary>
        /// Returns the first key, in dictionary order, that the file name ends with (a
        /// case-sensitive check). For example, the key "vdev.inf" matches "1a2b.vdev.inf".
        /// </summary>
        private bool VirtualDeviceToInstall(string infPath, out string catalogInfFile)
        {
            foreach (var hardwareId in infFileNameToHardwareIdConfig.Keys)
            {
                if (infPath.EndsWith(hardwareId))
                {
                    catalogInfFile = hardwareId;

                    return true;
                }
            }

            catalogInfFile = null;
            return false;
        }

        private void SetupVirtualDevices()
        {
            var config = T.Self.GetConfiguration().GetConfigString("virtualDevicesHardwareIdsToInstall");
            
            infFileNameToHardwareIdConfig = StringDictionary.Deserialize(config);
        }

        private void RemoveNeedToCopyFlag()
        {
            var volatileConfiguration = T.Self.GetVolatileConfiguration();

            volatileConfiguration.SetBoolValue("NeedToCopyMirageInfDir", false);
        }

        private void CopyWindowsInfFilesToDir(string targetDir)
        {
            // Every entry found by "*" is copied under the same name into targetDir.
            var mirageInfFiles = T.Self.GetDirectoryEnumerable(mirageInfDir, "*");

            foreach (var mirageInfFile in mirageInfFiles)
            {
                var sourcePath = PathUtils.FullPath(mirageInfDir, mirageInfFile.cFileName);
                var destPath = PathUtils.FullPath(targetDir, mirageInfFile.cFileName);

                win32.CopyFileContent(sourcePath, destPath, true);
            }
        }

        private void SetupPaths(string systemPath)
        {
            // Strips the last nine characters (a separator plus "system32") to reach the Windows
            // folder, e.g. "C:\Windows\system32" becomes "C:\Windows". This relies on the system
            // path ending in a segment of that length.
            var windowsFolderPath = systemPath.Remove(systemPath.Length - ("\\" + "system32").Length);

            infFolderPath = PathUtils.FullPath(windowsFolderPath, "inf");
            // Catalog folder under the system directory: CopyCatalog reads oemN.cat files from it,
            // and MoveCatFile targets it.
            catalogPath = PathUtils.FullPath(systemPath, "CatRoot\\{F750E6C3-38EE-11D1-85E5-00C04FC295EE}");
            mirageInfDir = PathUtils.FullPath(windowsFolderPath, "MirageInf");
            evictedMirageInfDir = PathUtils.FullPath(T.Self.GetPathLore().GetPath(SpecialPath.EvictionDir),
                                                     "MirageInf.MRBackup");
            miragePreInfInDataDir = PathUtils.FullPath(T.Self.GetPathLore().GetPath(SpecialPath.DataDir), "MiragePreInf");
            mirageInfInDataDir = PathUtils.FullPath(T.Self.GetPathLore().GetPath(SpecialPath.DataDir), "MirageInf");
        }

        private void PreLayerRecording()
        {
            var systemPath = T.Self.GetFolderPath(Environment.SpecialFolder.System);

            SetupPaths(systemPath);

            // Pre-recording snapshot; RemovePreExistingInf later compares the post-recording store
            // against it.
            CreateMirageDriverStore(miragePreInfInDataDir);
        }

        private void PostLayerRecording()
        {
            var systemPath = T.Self.GetFolderPath(Environment.SpecialFolder.System);

            SetupPaths(systemPath);

            CreateMirageDriverStore(mirageInfInDataDir);

            // Must follow the rebuild of MirageInf, because it deletes from that fresh copy.
            RemovePreExistingInf();
        }

        private void RemovePreExistingInf()
        {
            var infFiles = T.Self.GetDirectoryEnumerable(miragePreInfInDataDir, "*");
            foreach (var infFile in infFiles)
            {
                if (FileInformation.IsDirectory(infFile))
                {
                    continue;
                }

                var path1 = PathUtils.FullPath(mirageInfInDataDir, infFile.cFileName);
                var path2 = PathUtils.FullPath(miragePreInfInDataDir, infFile.cFileName);

                // Store file names start with the inf content signature, so the same name with the
                // same data signature means the file was unchanged by the recording. Only files
                // whose signatures differ are kept in MirageInf.
                if (DifferentDataSignatures(path1, path2))
                {
                    continue;
                }

                win32.DeleteFile(path1);
            }
        }

        /// <summary>
        /// Both signatures are computed through CalculateSignatureNoCache on each call.
        /// </summary>
        private static bool DifferentDataSignatures(string path1, string path2)
        {
            var p1Signature = GetFileSignature(path1);
            var p2Signature = GetFileSignature(path2);

            return p1Signature != p2Signature;
        }

        private static Signature GetFileSignature(string path)
        {
            var opener = T.Self.GetSimpleFileOpener();

            return T.Self.CalculateSignatureNoCache(opener, path);
        }

        private void PrepareUpload()
        {
            var systemPath = T.Self.GetFolderPath(Environment.SpecialFolder.System);

            SetupPaths(systemPath);

            CreateMirageDriverStore(mirageInfInDataDir);
        }

        private void Go(CommitParameters commitParameters)
        {
            // Paths are built from the future system's directory, the system being committed, and
            // not from the running one.
            SetupPaths(T.Self.GetFutureSystem().SystemDirectory);

            if (T.Self.IsXpHive(commitParameters.LoadedMergedSoftwareHive))
            {
                HandleXp(commitParameters.LoadedMergedSoftwareHive, commitParameters.PivotDrafter);
            }
            else
            {
                HandleNonWinXp(commitParameters);
            }
        }

        private void HandleNonWinXp(CommitParameters commitParameters)
        {
            // Catalogs from the image change set are skipped for live app delivery, while layer
            // catalogs are always moved.
            if (commitParameters.Operation != CommitOperation.LiveAppDelivery)
            {
                MoveCatForImage(commitParameters);
            }
            MoveCatForLayers(commitParameters);

            // The store is moved after the catalog moves have been scheduled from it.
            commitParameters.PivotDrafter.MoveDirAfterBoot(mirageInfInDataDir, evictedMirageInfDir);
        }

        private void MoveCatForLayers(CommitParameters commitParameters)
        {
            foreach (var layer in commitParameters.ManifestCatalog.ImageIngredients.ChangeSetLayers)
            {
                MoveCatFiles(layer.Manifest, commitParameters.PivotDrafter);
            }
        }

        private void MoveCatForImage(CommitParameters commitParameters)
        {
            if (commitParameters.ManifestCatalog.ImageIngredients.ChangeSetImage != null)
            {
                MoveCatFiles(commitParameters.ManifestCatalog.ImageIngredients.ChangeSetImage.Manifest,
                             commitParameters.PivotDrafter);
            }
        }

        private void MoveCatFiles(IEnumerable<ManifestNode> newImageManifest, IPivotDrafter pivotDrafter)
        {
            foreach (var node in newImageManifest)
            {
                // Only manifest nodes sitting directly in the data-directory store are considered,
                // and only those that are .cat files.
                if (!PathUtils.IsDirectChild(node.Path, mirageInfInDataDir))
                {
                    continue;
                }

                if (!IsCatFile(node))
                {
                    continue;
                }

                // IsCatFile has already confirmed the node type is File before this cast.
                MoveCatFile(pivotDrafter, (FileEntry) node);
            }
        }

        private bool IsCatFile(ManifestNode node)
        {
            if (node.Type != EntryType.File)
            {
                return false;
            }

            return node.Name.EndsWith(".cat", StringComparison.OrdinalIgnoreCase);
        }

        private void MoveCatFile(IPivotDrafter pivotDrafter, FileEntry catFile)
        {
            var sourceCatFilePath = catFile.Path;
            // For example, "vendor.cat" with data signature S becomes "mirage_vendor_S.cat".
            // RemoveExtension cuts four characters, the same length as ".cat".
            var catFileName = string.Format("{0}{1}_{2}{3}", "mirage_",
                                            RemoveExtension(catFile.Name), catFile.DataSignature,
                                            ".cat");
            var targetCatFilePath = PathUtils.FullPath(catalogPath, catFileName);

            logger.DebugFormat("MoveCatFile: {0} -> {1}", sourceCatFilePath, targetCatFilePath);

            pivotDrafter.MoveFileAfterBoot(sourceCatFilePath, targetCatFilePath);
        }

        private void HandleXp(string loadedMergedSoftwareHive, IPivotDrafter pivotDrafter)
        {
            // In this order the existing Windows MirageInf is moved to the eviction directory
            // before the data-directory store is moved onto its path.
            pivotDrafter.MoveDirAfterBoot(mirageInfDir, evictedMirageInfDir);

            pivotDrafter.MoveDirAfterBoot(mirageInfInDataDir, mirageInfDir);

            AddMirageDriverStoreToDevicePath(loadedMergedSoftwareHive);

            // The flag is written into the merged software hive, where OnStartup will read it
            // after boot.
            T.Self.SetVolatileConfigurationBoolValue("NeedToCopyMirageInfDir", true, loadedMergedSoftwareHive);
        }

        private void CreateMirageDriverStore(string dir)
        {
            // The directory is wiped first so files from an earlier run cannot survive into this
            // store.
            RecreateDirectory(dir);

            var oemFiles = CollectOemFiles();

            foreach (var oemFile in oemFiles)
            {
                ProcessOemFile(oemFile, dir);
            }
        }

        /// <summary>
        /// Collects non-directory, non-empty oem*.inf names and sorts them by numeric index in
        /// ascending order, e.g. oem10, oem2, oem9 become oem2, oem9, oem10.
        /// </summary>
        private IEnumerable<string> CollectOemFiles()
        {
            var descendingOrderList = new List<string>();

            var enumerator = T.Self.GetDirectoryEnumerable(infFolderPath, "oem*.inf");

            foreach (var fileInfo in enumerator)
            {
                if (FileInformation.IsDirectory(fileInfo))
                {
                    continue;
                }
                // Zero-length inf files are left out.
                if (win32.GetFileSize(PathUtils.FullPath(infFolderPath, fileInfo.cFileName)) == 0)
                {
                    continue;
                }

                descendingOrderList.Add(fileInfo.cFileName);
            }

            descendingOrderList.Sort(CompareOemInfs);

            return descendingOrderList;
        }

        private static int CompareOemInfs(string x, string y)
        {
            var xOemIndex = SafeOemIndex(x);
            var yOemIndex = SafeOemIndex(y);

            return xOemIndex - yOemIndex;
        }

        /// <summary>
        /// A name whose index cannot be parsed, such as "oemx.inf", counts as 0 and sorts first
        /// instead of failing the sort.
        /// </summary>
        private static int SafeOemIndex(string path)
        {
            try
            {
                return OemIndex(path);
            }
            catch (Exception ex)
            {
                logger.TraceFormat("SafeOemIndex {0} failed to parse `{1}`", ex.Message, path);
                return 0;
            }
        }

        /// <summary>
        /// "oem12.inf" loses its last four characters, becoming "oem12"; dropping "oem" leaves
        /// "12", which parses to 12.
        /// </summary>
        private static int OemIndex(string path)
        {
            var fileName = RemoveExtension(path);
            var indexStr = fileName.Substring("oem".Length);

            return int.Parse(indexStr);
        }

        private void RecreateDirectory(string dir)
        {
            T.Self.RecursiveDirectoryDelete(dir);
            win32.CreateDirectory(dir);
        }

        private void AddMirageDriverStoreToDevicePath(string mergedSoftwareHivePrefix)
        {
            T.Self.AddToDevicePath(mergedSoftwareHivePrefix, mirageInfDir);
        }

        /// <summary>
        /// For oem7.inf with content signature S and catalog list ["vendor.cat"], this writes
        /// S.vendor.inf and S.vendor.pnf, plus vendor.cat copied from oem7.cat in the catalog
        /// folder. If the inf copy fails, nothing else is copied.
        /// </summary>
        private void ProcessOemFile(string fileName, string targetDir)
        {
            var catFileNames = new List<string>(SafeGetCatalogFileNames(fileName));
            var infPrefix = CreateInfPrefix(fileName, catFileNames);

            if (!CopyFromInf(fileName, infPrefix + ".inf", targetDir))
            {
                return;
            }

            // The .pnf copy result is ignored, since a missing .pnf does not stop the catalogs.
            CopyFromInf(RemoveExtension(fileName) + ".pnf", infPrefix + ".pnf", targetDir);

            foreach (var catFileName in catFileNames)
            {
                // Every catalog name the inf lists gets its own copy of the same oemN.cat source.
                CopyCatalog(fileName, catFileName, targetDir);
            }
        }

        private string CreateInfPrefix(string infFileName, List<string> catalogFileNames)
        {
            string fullInfFileName = PathUtils.FullPath(infFolderPath, infFileName);
            // Identical inf content gives an identical prefix in the pre- and post-recording
            // stores, which is what lets RemovePreExistingInf pair them.
            string infPrefix = GetFileSignature(fullInfFileName).ToNormalizedString();

            if (catalogFileNames.Count > 0)
            {
                // Only the first catalog name goes into the prefix; with no catalogs, the prefix
                // is the signature alone.
                infPrefix += "." + RemoveExtension(catalogFileNames[0]);
            }

            return infPrefix;
        }

        private bool CopyFromInf(string sourceFileName, string targetFileName, string targetDir)
        {
            var src = PathUtils.FullPath(infFolderPath, sourceFileName);
            var trg = PathUtils.FullPath(targetDir, targetFileName);

            return CopyFile(src, trg);
        }

        private IEnumerable<string> SafeGetCatalogFileNames(string name)
        {
            try
            {
                return GetCatalogFileNames(name);
            }
            catch (Exception ex)
            {
                logger.WarnFormat("Failed parsing inf {0} ({1})", name, ex.ToString());
                // After a parse failure the inf is still copied, with a signature-only name and no
                // catalogs.
                return new string[0];
            }
        }

        private IEnumerable<string> GetCatalogFileNames(string name)
        {
            var infPath = PathUtils.FullPath(infFolderPath, name);
            return T.Self.GetCatalogFileNames(infPath);
        }

        private void CopyCatalog(string infName, string targetCatalogName, string targetDir)
        {
            var catalogPrefix = RemoveExtension(infName);
            var sourceCatalogFileName = catalogPrefix + ".cat";
            var src = PathUtils.FullPath(catalogPath, sourceCatalogFileName);
            var trg = PathUtils.FullPath(targetDir, targetCatalogName);
            CopyFile(src, trg);
        }

        private static string RemoveExtension(string filePath)
        {
            // Cuts the last four characters whatever they are; it is used for .inf, .cat and
            // catalog names alike.
            return filePath.Remove(filePath.Length - ".inf".Length);
        }

        private bool CopyFile(string source, string target)
        {
            try
            {
                // Only UtilityWrapperException becomes a false return; any other exception
                // propagates to the caller.
                win32.CopyFileContent(source, target, true);
                return true;
            }
            catch (UtilityWrapperException exception)
            {
                LogFailedCopyingFile(source, target, exception);
            }

            return false;
        }

        private void LogFailedCopyingFile(string source, string target, UtilityWrapperException exception)
        {
            var msg = string.Format("CopyFile: failed to clone file, source: {0}, target: {1}, message: {2}",
                                    source, target, exception.Message);

            if (exception.LastError == ErrorFileNotFound)
            {
                logger.Debug(msg);
            }
            else
            {
                logger.Warn(msg);
            }
        }
    }
}
