using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using static Ralsalia.Desktop.Common.UtilityWrapper;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// Plug-in that keeps Windows activation consistent across image commits: it undoes or merges
    /// licensing state before commit and, when flagged, rearms Windows on the next startup.
    /// </summary>
    public class WindowsLicenseShim : IOnPreCommit, IOnStartup
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(WindowsLicenseShim));
        private const string licenseFile1 =
            "7B296FB0-376B-497e-B012-9C450E1B7327-5P-1.C7483456-A289-439d-8115-601632D005A0";
        private const string licenseFile2 =
            "7B296FB0-376B-497e-B012-9C450E1B7327-5P-0.C7483456-A289-439d-8115-601632D005A0";
        private const string sppInWinDir = "ServiceProfiles\\NetworkService\\AppData\\Roaming\\Microsoft\\SoftwareProtectionPlatform";
        private const string sppTokensInSystemDir = @"spp\tokens\pkeyconfig";
        private const string sppStoreInSystemDir = @"spp\store";

        private string mergedSystemHiveRaw;
        private string newBiSystemHiveRaw;
        private string mergedSoftwareHive;
        private string origSoftwareHive;
        private string systemDir;
        private string windowsDir;
        private IPivotDrafter pivotDrafter;
        private CommitParameters commitParameters;

        public void OnStartup(IStartupReport startupReport)
        {
            // The flag lives in volatile configuration and is set only by SetRearmFlagIfNeeded
            // during a commit, so a normal startup does nothing here.
            if (!NeedsRearm()) return;

            logger.Info("Rearming windows");

            string parameters = string.Join(" ", new string[] {
                "/c rundll32.exe",
                "slc.dll,SLReArmWindows"
            });
            int errorCode;
            // The error code is not checked. The flag is removed and a reboot is requested
            // whatever the rearm returned, so a failed rearm is not retried on the next startup.
            T.Self.ShellExecuteTillQuit(
                "cmd",
                parameters,
                Constants.SysprepTimeout,
                out errorCode);

            // The flag is cleared before the reboot request so the rearm runs once per commit and
            // the rebooted system does not loop back into it.
            RemoveRearmFlag();

            startupReport.RequestReboot();
        }

        private void RemoveRearmFlag()
        {
            T.Self.GetVolatileConfiguration().DeleteValue("NeedRearmWindows");
        }

        private bool NeedsRearm()
        {
            return T.Self.GetVolatileConfiguration().GetBoolValue("NeedRearmWindows", false);
        }

        /// <summary>
        /// Fields are filled from the parameters first because Go and its helpers read them instead
        /// of taking arguments. The order SetupHives, SetupDirectories, Go must be kept.
        /// </summary>
        public void OnPreCommit(CommitParameters parameters)
        {
            commitParameters = parameters;
            pivotDrafter = parameters.PivotDrafter;
            SetupHives(parameters);
            SetupDirectories();
            Go();
        }

        private void SetupHives(CommitParameters parameters)
        {
            // The loaded system hive paths point at a control set; the raw hive root is its
            // parent, which is where the Setup and WPA keys sit.
            mergedSystemHiveRaw = RawHivePath(parameters.LoadedMergedSystemHive);
            newBiSystemHiveRaw = RawHivePath(parameters.LoadedNewBiSystemHive);
            mergedSoftwareHive = parameters.LoadedMergedSoftwareHive;
            origSoftwareHive = parameters.LoadedOrigSoftwareHive;
        }

        private void SetupDirectories()
        {
            IFutureSystem system = T.Self.GetFutureSystem();
            systemDir = system.SystemDirectory;
            windowsDir = system.WindowsDirectory;
        }

        private void Go()
        {
            switch (commitParameters.Operation)
            {
                case CommitOperation.Rebase: HandleRebase(); break;
                case CommitOperation.DownloadImage: HandleDownloadImage(); break;
                // On Migration no keys are merged. Only the rearm flag is set, so the migrated
                // system rearms on its first startup.
                case CommitOperation.Migration: SetRearmFlagIfNeeded(); break;
                default: logger.DebugFormat("Not relevant operation, doing nothing."); break;
            }
        }

        private void HandleDownloadImage()
        {
            // With no changeset image in the manifest, the download leaves licensing untouched.
            if (!IsBiInChangeset())
                return;

            // If the OS family and ProductId are the same as locally, the local activation state
            // is kept by undoing the pivot's file and directory replacements. Otherwise the new
            // image's Setup and WPA keys are taken and a rearm is scheduled.
            if (SameFutureAndLocalOs() && SameProductId())
                UndoLicenseChangesIfNeeded();
            else
            {
                MergeSystemKeysFromNewBi();
                SetRearmFlagIfNeeded();
            }
        }

        private void SetRearmFlagIfNeeded()
        {
            // Neither XP nor the performRearm config setting set to false gets a rearm flag.
            if (IsFutureXp()) return;
            if (PerformRearmDisabled()) return;

            logger.Debug("Marking NeedRearmWindows flag");

            // The flag is written into the merged software hive, so it is read on startup of the
            // committed system, not the current one.
            T.Self.SetVolatileConfigurationBoolValue(
                "NeedRearmWindows",
                true,
                commitParameters.LoadedMergedSoftwareHive);
        }

        private static bool PerformRearmDisabled()
        {
            return !T.Self.GetConfiguration().GetConfigBool("performRearm");
        }

        private void HandleRebase()
        {
            MergeSystemKeysFromNewBi();
            SetRearmFlagIfNeeded();
        }

        private bool IsBiInChangeset()
        {
            return commitParameters.ManifestCatalog != null &&
                commitParameters.ManifestCatalog.ImageIngredients != null &&
                commitParameters.ManifestCatalog.ImageIngredients.ChangeSetImage != null;
        }

        private void MergeSystemKeysFromNewBi()
        {
            MergeSystemKeys(newBiSystemHiveRaw);
        }

        private void UndoLicenseChangesIfNeeded()
        {
            // XP has no SPP store, so there is nothing to undo.
            if (IsFutureXp())
                return;

            if (IsFutureWin7())
                UndoActivationChangesForWin7();
            else
                UndoActivationChangesForWin8();
        }

        private void UndoActivationChangesForWin8()
        {
            UndoFileReplacementWin8();
            UndoSppSessionId();
        }

        private void UndoActivationChangesForWin7()
        {
            UndoFileReplacementWin7();
            UndoSppSessionId();
        }

        private bool IsFutureWin7()
        {
            OSVersion osVersion = T.Self.GetOsFamilyVersion(mergedSoftwareHive);
            return OsVersionUtils.IsWin7AnyBitness(osVersion);
        }

        private void UndoFileReplacementWin7()
        {
            logger.Debug("UndoFileReplacementWin7");

            // Undoing these moves keeps the local files in place after the pivot boot. The two
            // token files differ only in the digit after "5P-".
            pivotDrafter.UndoMoveFileAfterBoot(PathUtils.FullPath(systemDir, licenseFile1));
            pivotDrafter.UndoMoveFileAfterBoot(PathUtils.FullPath(systemDir, licenseFile2));
            pivotDrafter.UndoDirectoryAfterBoot(PathUtils.FullPath(windowsDir, sppInWinDir));
            pivotDrafter.UndoDirectoryAfterBoot(PathUtils.FullPath(systemDir, sppTokensInSystemDir));
        }

        private void UndoFileReplacementWin8()
        {
            logger.Debug("UndoFileReplacementWin8");

            // On Windows 8 and later, only the pkeyconfig tokens and the spp store directories are
            // kept local.
            pivotDrafter.UndoDirectoryAfterBoot(PathUtils.FullPath(systemDir, sppTokensInSystemDir));
            pivotDrafter.UndoDirectoryAfterBoot(PathUtils.FullPath(systemDir, sppStoreInSystemDir));
        }

        private void UndoSppSessionId()
        {
            logger.Debug("UndoSppSessionId");

            // "software" is the live local hive prefix; mergedSoftwareHive is the hive of the
            // committed image. The local ServiceSessionId is copied into the merged hive so it
            // matches the kept SPP files.
            string softwareFile = PathUtils.FullPath(
                "software",
                @"Microsoft\Windows NT\CurrentVersion\SoftwareProtectionPlatform");
            string sppKeyPath = PathUtils.FullPath(
                mergedSoftwareHive,
                @"Microsoft\Windows NT\CurrentVersion\SoftwareProtectionPlatform");
            using (INativeKey origSppkey = T.Self.OpenNativeKey(
                Win32Defs.HKEY_LOCAL_MACHINE,
                softwareFile,
                Win32Defs.RegSAM.QueryValue | Win32Defs.RegSAM.EnumerateSubKeys |
                Win32Defs.RegSAM.Notify | Win32Defs.RegSAM.ReadControl))
            using (INativeKey sppkey = T.Self.OpenNativeKey(
                Win32Defs.HKEY_LOCAL_MACHINE,
                sppKeyPath,
                Win32Defs.RegSAM.AllAccess))
                sppkey.SetValue(origSppkey.GetValue("ServiceSessionId"));
        }

        /// <summary>
        /// Only Setup and WPA are cloned. Each subtree in the merged system hive is replaced by the
        /// source's.
        /// </summary>
        private void MergeSystemKeys(string sourceHiveRaw)
        {
            logger.DebugFormat("MergeSystemKeys ({0})", sourceHiveRaw);
            MergeSystemKey(sourceHiveRaw, @"Setup");
            MergeSystemKey(sourceHiveRaw, @"WPA");
        }

        private void MergeSystemKey(string sourceHiveRaw, string keyName)
        {
            string sourceKeyPath = PathUtils.FullPath(sourceHiveRaw, keyName);
            string destinationKeyPath = PathUtils.FullPath(mergedSystemHiveRaw, keyName);
            logger.DebugFormat("Merging {0}->{1}", sourceKeyPath, destinationKeyPath);
            T.Self.CloneSubtree(sourceKeyPath, destinationKeyPath);
        }

        private string RawHivePath(string controlSetPath)
        {
            // A null control-set path stays null instead of failing in DirName.
            if (controlSetPath == null) return null;
            return PathUtils.DirName(controlSetPath);
        }

        private bool SameProductId()
        {
            string origProductId = GetStringValue(origSoftwareHive, @"Microsoft\Windows NT\CurrentVersion", @"ProductId");
            string mergedProductId = GetStringValue(mergedSoftwareHive, @"Microsoft\Windows NT\CurrentVersion", @"ProductId");
            logger.InfoFormat("Windows licenses: local={0}, merged={1}", origProductId, mergedProductId);
            // Comparison is ordinal and null-tolerant, so two missing ProductIds count as the
            // same.
            return origProductId == mergedProductId;
        }

        private string GetStringValue(string hivePath, string keyName, string value)
        {
            string keyPath = PathUtils.FullPath(hivePath, keyName);
            using (INativeKey key = T.Self.OpenNativeKey(
                Win32Defs.HKEY_LOCAL_MACHINE,
                keyPath,
                Win32Defs.RegSAM.QueryValue | Win32Defs.RegSAM.EnumerateSubKeys |
                Win32Defs.RegSAM.Notify | Win32Defs.RegSAM.ReadControl))
                return key.GetValue(value).AsString();
        }

        private bool IsFutureXp()
        {
            return T.Self.GetOsFamilyVersion(mergedSoftwareHive) == OSVersion.XP;
        }

        private bool SameFutureAndLocalOs()
        {
            // Compares the running OS family, read from the local "software" hive, with the family
            // of the image being committed.
            return T.Self.GetOsFamilyVersion("software") ==
                T.Self.GetOsFamilyVersion(mergedSoftwareHive);
        }
    }
}
