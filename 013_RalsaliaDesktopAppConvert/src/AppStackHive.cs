/*
 * Rebuilds the software, system and default hive files in svroot's windows\system32\config. The
 * default hive is created empty. The software and system hives are each cloned from the
 * MACHINE\SOFTWARE or MACHINE\SYSTEM key of the mounted snapvol.dat, and then overlaid with the
 * post-layer recording of that hive after it is sheared against the pre-layer recording. Temporary
 * key names end in PathConvert.Unique, and the constructor reads PathConvert, so AppConverter must
 * have set those paths first.
 */
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;

namespace Ralsalia.Desktop.AppConvert
{
    public class AppStackHive : IAppStackHive
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(AppStackHive));
        /// <summary>
        /// Passed to every MergeRegistry call so the whole key is copied.
        /// </summary>
        private readonly IHiveSieve emptySieve = T.Self.CreateEmptyHiveSieve();
        private string snapvolPath;
        private string snapvolHiveKeyName;
        private string svrootSoftwareHivePath;
        private string svrootSystemHivePath;
        private string svrootDefaultHivePath;
        private string tempHiveKeyName;
        private string tempPreHiveKey;
        private string tempPostHiveKey;
        private string preLayerPath;
        private string postLayerPath;

        public AppStackHive()
        {
            InitTempHiveKeyNamesAndPaths();
        }

        /// <summary>
        /// Each temporary key name gets the PvdId suffix so that conversions with different ids use
        /// distinct load names.
        /// </summary>
        private void InitTempHiveKeyNamesAndPaths()
        {
            snapvolHiveKeyName = "SnapvolHiveForMirageCapture" + PathConvert.Unique;
            tempHiveKeyName = "TempHiveForMirageCapture" + PathConvert.Unique;
            tempPreHiveKey = "PreCocato" + PathConvert.Unique;
            tempPostHiveKey = "PostCocato" + PathConvert.Unique;
            snapvolPath = PathConvert.PathInVirtualDiskMountPath("snapvol.dat");
            svrootSoftwareHivePath = HivePathInSvRoot("software");
            svrootSystemHivePath = HivePathInSvRoot("system");
            svrootDefaultHivePath = HivePathInSvRoot("default");
            preLayerPath = T.Self.GetPathLore().GetPath(SpecialPath.PreLayerRecordingPath);
            postLayerPath = T.Self.GetPathLore().GetPath(SpecialPath.PostLayerRecordingPath);
        }

        /// <summary>
        /// Old hive files are removed first. The default hive is then created empty, and
        /// snapvol.dat stays loaded while both clones run.
        /// </summary>
        public void Translate()
        {
            CleanUpHiveFolder();
            logger.DebugFormat("Creating empty default hive");
            T.Self.CreateEmptyRegistryHive(svrootDefaultHivePath);
            using (T.Self.CreateLoadedHive(snapvolHiveKeyName, snapvolPath))
            {
                CloneHive(svrootSoftwareHivePath, snapvolHiveKeyName, @"MACHINE\SOFTWARE");
                CloneHive(svrootSystemHivePath, snapvolHiveKeyName, @"MACHINE\SYSTEM");
            }
        }

        /// <summary>
        /// Creates the config folder itself (an empty hive name yields the folder path) before
        /// deleting any existing hive files.
        /// </summary>
        private void CleanUpHiveFolder()
        {
            var fs = T.Self.GetWin32FileSystem();
            // Mirage cant mirage files over another, need to cleanup first
            fs.CreateDirectory(HivePathInSvRoot(""));
            fs.SafeDeleteFile(svrootDefaultHivePath);
            fs.SafeDeleteFile(svrootSoftwareHivePath);
            fs.SafeDeleteFile(svrootSystemHivePath);
        }

        /// <summary>
        /// Creates an empty hive file, loads it under the temporary key, copies the whole snapvol
        /// subkey into it, then merges in the recording changes for the same hive name, e.g.
        /// "software".
        /// </summary>
        private void CloneHive(string targetHivePath, string hiveKeyName, string subkeyToClone)
        {
            logger.DebugFormat("Cloning {0}\\{1} -> {2}", hiveKeyName, subkeyToClone, targetHivePath);
            T.Self.CreateEmptyRegistryHive(targetHivePath);

            using (T.Self.CreateLoadedHive(tempHiveKeyName, targetHivePath))
            {
                string sourcePath = PathUtils.FullPath(hiveKeyName, subkeyToClone);
                using (var sourceKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, sourcePath, Win32Defs.RegSAM.Read))
                using (var targetKey = T.Self.CreateNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, tempHiveKeyName, Win32Defs.RegSAM.AllAccess))
                {
                    T.Self.MergeRegistry(sourceKey, targetKey, emptySieve, "");
                    var hiveName = PathUtils.FileName(targetHivePath).ToLower();
                    MergeHiveFromCocato(targetKey, hiveName);
                }
            }
        }

        /// <summary>
        /// Has two phases. First both recordings (e.g. pre-software and post-software) are loaded,
        /// and Shear is applied to the post key against the pre key with a layer-capture sieve for
        /// this hive. The post hive is then loaded again on its own and merged into the target, so
        /// what reaches the target is the post hive as the shear left it.
        /// </summary>
        private void MergeHiveFromCocato(INativeKey target, string hiveName)
        {
            var prePath = PathUtils.FullPath(preLayerPath, "pre-" + hiveName);
            var postPath = PathUtils.FullPath(postLayerPath, "post-" + hiveName);
            using (T.Self.CreateLoadedHive(tempPreHiveKey, prePath))
            using (T.Self.CreateLoadedHive(tempPostHiveKey, postPath))
            using (var sourceKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, tempPreHiveKey, Win32Defs.RegSAM.Read))
            using (var targetKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, tempPostHiveKey, Win32Defs.RegSAM.AllAccess))
            {
                var sieve = T.Self.CreateHiveSieve(hiveName, HiveSieveRulesType.LayerCapture);
                RegistryShears.Shear("", targetKey, sourceKey, sieve);
            }
            using (T.Self.CreateLoadedHive(tempPostHiveKey, postPath))
            using (var sourceKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, tempPostHiveKey, Win32Defs.RegSAM.AllAccess))
            {
                T.Self.MergeRegistry(sourceKey, target, emptySieve, "");
            }
        }

        /// <summary>
        /// Builds paths such as svroot\windows\system32\config\software; an empty name gives the
        /// config folder.
        /// </summary>
        private string HivePathInSvRoot(string hivename)
        {
            return PathUtils.FullPath(PathConvert.VirtualDiskSvrFolder, @"\windows\system32", "config", hivename);
        }
    }
}
