/*
 * Keeps the Mirage service, its config and its logs across a commit by scheduling file and
 * directory moves through the commit's PivotDrafter, to run after boot. In WinPE it stages the
 * running config into the future system, stages an upgrade service when the merged image's Mirage
 * version differs from the running one, and brings logs back from Windows.Old. Outside WinPE it
 * calls FixMirageInstallDb and PickleMirageNatives. It then moves the service directory from
 * Windows.Old for a migration, or from the local Program Files for any other operation, and a
 * restore also moves common application data.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Resources;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    /**
     <summary>
     	Preserves all things mirage since during migration mirage moves to windows.old.
     </summary>
     */

    public class PreserveMirageShim : IOnPreCommit
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(PreserveMirageShim));
        private CommitParameters commitParams;
        /// <summary>
        /// The file system and path helpers are fetched when the shim is built, while futureSystem
        /// is fetched again on each commit.
        /// </summary>
        private IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();
        private IFutureSystem futureSystem;
        private IPathLore pathLore = T.Self.GetPathLore();

        public void OnPreCommit(CommitParameters commitParams)
        {
            this.commitParams = commitParams;
            // Set before any branch, since every later step builds its target paths from
            // futureSystem.
            futureSystem = T.Self.GetFutureSystem();

            if (IsWinPe())
            {
                InjectMirageConfigToFuture();
                StageFutureMirageUpgradeIfNeeded();
                RecoverMirageLocalLogs();
                // WinPE commits stop here, so the install database fix, the native pickling and
                // the Mirage directory moves below run only on a full OS.
                return;
            }

            T.Self.FixMirageInstallDb(commitParams);
            T.Self.PickleMirageNatives(commitParams);
            
            if (commitParams.Operation == CommitOperation.Migration)
            {
                // A migration takes Mirage from under Windows.Old, while every other operation
                // takes it from the running system's Program Files.
                MoveMirageFromWindowsOld();
            }
            else
            {
                MoveMirageFromLocal();
            }

            if (commitParams.Operation == CommitOperation.Restore)
            {
                // Only a restore also moves the common application data folder, and it does so
                // after the service directory move.
                MoveMirageAppData();
            }
        }

        #region StageUpgrader

        private void StageFutureMirageUpgradeIfNeeded()
        {
            string localMirageVersionStr = T.Self.GetProductVersion().ToString();
            string futureMirageVersionStr = GetFutureMirageVersion();
            // Only an Equal result skips staging, so a future version either older or newer than
            // the local one leads to an upgrade. Example: local 5.9.0 against future 5.8.1 stages
            // the upgrader.
            if (CompareVersions.Compare(localMirageVersionStr, futureMirageVersionStr) == CompareVersions.Result.Equal)
            {
                logger.Trace("Future mirage version is the same as local mirage version. Not upgrading future");
                return;
            }

            InjectUpgradeServiceInFuture();
            // The regular Mirage service is disabled in the merged system hive, so after boot the
            // upgrader registered above is set to start and the regular service is not.
            T.Self.DisableService(commitParams.LoadedMergedSystemHive, "Ralsalia Mirage Desktop Service");
        }

        private void InjectUpgradeServiceInFuture()
        {
            logger.Debug("Injecting desktop service upgrader to run after boot");
            // The files are staged first, then the service that points at them is registered, and
            // then its config is staged.
            SetupLocalWinPeMirageForFuture();
            RegisterUpgradeServiceInFuture();
            InjectUpdaterConfigToFuture();
        }

        private void RegisterUpgradeServiceInFuture()
        {
            string systemHivePath = commitParams.LoadedMergedSystemHive;
            string upgraderExePathInFuture = PathUtils.FullPath(futureSystem.ProgramFilesPath, @"Ralsalia\Mirage Upgrade Service",
                                                                 "Ralsalia.Desktop.UpgradeService.exe");
            // The path is quoted so that spaces in the Program Files path do not split the image
            // path.
            string upgraderImagePath = String.Format("\"{0}\"", upgraderExePathInFuture);
            // Registered in the merged system hive as a delayed auto-start service in its own
            // process, running as LocalSystem, with an error setting that does not abort startup
            // when it cannot load.
            ServiceConductorParameters parameters = new ServiceConductorParameters
                                                        {
                                                            DisplayName = "Ralsalia Mirage Desktop Upgrader",
                                                            AccountName = "LocalSystem",
                                                            DelayedAutoStart = true,
                                                            Description = UserMessages.DesktopUpgradeServiceDescription,
                                                            ImagePath = upgraderImagePath,
                                                            Name = "Ralsalia Mirage Desktop Upgrader",
                                                            ServiceError = Win32Defs.SERVICE_ERROR.DontAbortIfCannotLoad,
                                                            ServiceStartSetting = Win32Defs.SERVICE_START.AutoStart,
                                                            ServiceType = Win32Defs.SERVICE_TYPE.Win32OwnProcess,
                                                        };
            T.Self.RegisterService(systemHivePath, parameters);
        }

        private void SetupLocalWinPeMirageForFuture()
        {
            string upgraderInDataDirPath = PathUtils.FullPath(T.Self.GetPathLore().GetPath(SpecialPath.DataDir), "UpgradeService");
            // The running executable's directory is copied to DataDir\UpgradeService, and that
            // copy is then scheduled to move into the future Program Files.
            CopyLocalMirageDirToDataDir(upgraderInDataDirPath);
            MoveFromDataDirToFuture(upgraderInDataDirPath);
        }

        private void MoveFromDataDirToFuture(string upgraderInDataDirPath)
        {
            string upgraderFutureDir = PathUtils.FullPath(futureSystem.ProgramFilesPath, @"Ralsalia\Mirage Upgrade Service");
            string upgraderDataDir = PathUtils.FullPath(T.Self.GetPathLore().GetPath(
                SpecialPath.EvictionDir), "UpgradeService");
            // Any upgrade service directory already in the future system is scheduled to
            // EvictionDir\UpgradeService before the staged copy is scheduled into its place.
            commitParams.PivotDrafter.MoveDirAfterBoot(upgraderFutureDir, upgraderDataDir);
            commitParams.PivotDrafter.MoveDirAfterBoot(upgraderInDataDirPath, upgraderFutureDir);
        }
        
        private static void CopyLocalMirageDirToDataDir(string upgraderInDataDirPath)
        {
            string localMirageDir = PathUtils.DirName(T.Self.MyExecutablePath());
            // The old staging copy is deleted first, so no stale files from an earlier commit mix
            // with the fresh clone.
            T.Self.RecursiveDirectoryDelete(upgraderInDataDirPath);
            T.Self.CloneDirectoryRecursively(localMirageDir, upgraderInDataDirPath);
            // KeepDllExeAndConfig is passed as the filter for clearing the copied directory.
            T.Self.ClearDirectoryContents(upgraderInDataDirPath, KeepDllExeAndConfig);
        }

        public static bool KeepDllExeAndConfig(string path)
        {
            // A null or empty path gives false. Suffixes are compared ignoring case: "A.EXE" and
            // "x.exe.config" give true, and "run.exe.log" gives false.
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            if (path.EndsWith(".exe", StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }

            if (path.EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }

            if (path.EndsWith(".config", StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }

            return false;
        }

        #endregion

        #region Common

        private string GetFutureMirageVersion()
        {
            IInstallationDetails installationDetails = T.Self.GetInstallationDetails(commitParams.LoadedMergedSoftwareHive);
            // The future version is the DisplayVersion of the installation details read from the
            // merged software hive.
            return installationDetails.DisplayVersion;
        }

        private void InjectMirageConfigToFuture()
        {
            logger.Debug("In WinPe, injecting config to future system");
            string mirageConfigPathInFuture = PathUtils.FullPath(futureSystem.ProgramFilesPath, @"Ralsalia\Mirage Service",
                                                                 "Ralsalia.Desktop.Service.exe.config");
            CopyConfigToFuture(mirageConfigPathInFuture);
        }

        private void InjectUpdaterConfigToFuture()
        {
            string upgraderConfigPathInFuture = PathUtils.FullPath(futureSystem.ProgramFilesPath, @"Ralsalia\Mirage Upgrade Service",
                                                                   "Ralsalia.Desktop.UpgradeService.exe.config");
            CopyConfigToFuture(upgraderConfigPathInFuture);
        }

        private void CopyConfigToFuture(string targetPath)
        {
            // The source is the running executable's path plus ".config", the file name .NET uses
            // for an application config.
            string localMirageConfig = T.Self.MyExecutablePath() + ".config";
            string mirageConfigPathInData = PathUtils.FullPath(pathLore.GetPath(SpecialPath.DataDir),
                                                               PathUtils.FileName(targetPath));
            // The file is staged in DataDir under the target's file name. A failed clone is only
            // logged, and the move is still scheduled.
            SafeCloneFileWithMeta(localMirageConfig, mirageConfigPathInData);
            commitParams.PivotDrafter.MoveFileAfterBoot(mirageConfigPathInData, targetPath);
        }

        private void SafeCloneFileWithMeta(string localPath, string stagingPath)
        {
            try
            {
                win32FileSystem.CloneFileWithMeta(localPath, stagingPath);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to clone with with meta data from {0} to {1}, error: {2}",
                    localPath, stagingPath, e.Message);                
            }            
        }

        private bool IsWinPe()
        {
            // Decided from the running system's specific OS version, not from the merged hives.
            OSVersion operatingSystemVersion = T.Self.GetSpecificOsVersion();
            return operatingSystemVersion == OSVersion.WinPe;
        }

        #endregion

        #region WinPe

        private void RecoverMirageLocalLogs()
        {
            string mirageConfigPathInFuture = PathUtils.FullPath(futureSystem.ProgramFilesPath,
                                                                 @"Ralsalia\Mirage Service", "Logs");
            string mirageConfigPathInData = PathUtils.FullPath(T.Self.GetPathLore().GetPath(SpecialPath.EvictionDir),
                                                               PathUtils.FileName(@"Ralsalia\Mirage Service"),
                                                               "Logs");
            string logPathInWinOld = PathUtils.FullPath(WindowsOldMiragePath(), "Logs");

            // Logs already in the future Mirage directory are scheduled to the eviction directory
            // before the Windows.Old logs are scheduled into their place.
            commitParams.PivotDrafter.MoveDirAfterBoot(mirageConfigPathInFuture, mirageConfigPathInData);
            commitParams.PivotDrafter.MoveDirAfterBoot(logPathInWinOld, mirageConfigPathInFuture);
        }

        #endregion

        #region NonWinPe - FullOsMigration

        private void MoveMirageFromWindowsOld()
        {
            string futureProgramFiles = futureSystem.ProgramFilesPath;
            string futureMirageLocation = PathUtils.FullPath(futureProgramFiles, @"Ralsalia\Mirage Service");
            string movedMirageLocation = PathUtils.FullPath(T.Self.GetPathLore().GetPath(SpecialPath.EvictionDir), 
                PathUtils.FileName(@"Ralsalia\Mirage Service"));

            // The future system's Mirage directory is scheduled to the eviction directory first,
            // and the Windows.Old copy is then scheduled into its place.
            commitParams.PivotDrafter.MoveDirAfterBoot(futureMirageLocation, movedMirageLocation);
            commitParams.PivotDrafter.MoveDirAfterBoot(WindowsOldMiragePath(), futureMirageLocation);
        }

        private string WindowsOldMiragePath()
        {
            const int programFilesFolder = 38;
            // The folder id is the constant named programFilesFolder, resolved as the default user
            // would see it.
            string miragePath = T.Self.GetSpecialFolderAsDefaultUser(programFilesFolder);
            // Example: with "C:\Program Files" this gives "C:\Windows.Old\Program
            // Files\Ralsalia\Mirage Service".
            string windowsOldDir = PathUtils.FullPath(PathUtils.VolumeDirectory(miragePath), "Windows.Old");
            return PathUtils.FullPath(windowsOldDir, PathUtils.PathWithoutVolume(miragePath), @"Ralsalia\Mirage Service");
        }

        #endregion

        #region NonWinPe - Restore

        private void MoveMirageFromLocal()
        {
            const int programFilesFolder = 38;
            string miragePath = T.Self.GetSpecialFolderAsDefaultUser(programFilesFolder);
            string futureProgramFiles = futureSystem.ProgramFilesPath;

            // Paths are compared ignoring case. When they match, for example "C:\Program Files"
            // and "c:\program files", no move is scheduled.
            if (string.Compare(miragePath, futureProgramFiles, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return;
            }

            string currentMirageLocation = PathUtils.FullPath(miragePath, @"Ralsalia\Mirage Service");
            string futureMirageLocation = PathUtils.FullPath(futureProgramFiles, @"Ralsalia\Mirage Service");

            // Unlike the migration path, no eviction move is scheduled for the target first.
            commitParams.PivotDrafter.MoveDirAfterBoot(currentMirageLocation, futureMirageLocation);
        }

        private void MoveMirageAppData()
        {
            const int commonAppDataFolder = 35;
            string mirageAppDataPath = T.Self.GetSpecialFolderAsDefaultUser(commonAppDataFolder);
            string futureProgramData = futureSystem.ProgramDataDirectory;

            // The same case-insensitive comparison as for Program Files, here between common
            // application data and the future ProgramData directory. Equal paths need no move.
            if (string.Compare(mirageAppDataPath, futureProgramData, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return;
            }

            string currentMirageLocation = PathUtils.FullPath(mirageAppDataPath, @"Ralsalia\Mirage Service");
            string futureMirageLocation = PathUtils.FullPath(futureProgramData, @"Ralsalia\Mirage Service");

            commitParams.PivotDrafter.MoveDirAfterBoot(currentMirageLocation, futureMirageLocation);
        }

        #endregion
    }
}
