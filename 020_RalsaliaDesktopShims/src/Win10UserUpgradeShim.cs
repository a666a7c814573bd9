/*
 * During an image download to Windows 10 or later, when the CurrentBuildNumber in the original and
 * merged software hives differ, each local and domain user hive is staged and fixed. Each hive is
 * cloned from the snapshot into the scratchpad at a mirrored path and loaded under the name
 * MirageUser. Its BackgroundAccessApplications key then gets the inherit-all security buffer
 * fetched once in OnPreCommit. Only when every step succeeds is the fixed file scheduled to
 * replace the live hive after boot, with the live hive's logs cleaned through the same pivot
 * drafter. Any failure skips just that user.
 */
using System;
using System.ComponentModel;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using static Ralsalia.Desktop.Common.UtilityWrapper;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// Resets the security of the background access applications key in the users' registry hives.
    ///
    /// Honors the following commit operations:
    /// - Commit changeset
    ///   - When the build number was updated, Unblock user's registry hives from machine update so that DACLs at the end
    ///         of machine update are as expected.
    ///
    /// Flow summary:
    /// - Copy user's hive to the scratchpad
    /// - Fix DACLs
    /// - Arrange move of the fixed hive back to the original hive path after 
    ///     the restart, at the end of servicing
    /// When applying these routines, we will also clean the .log1 files of the existing hives, so that they
    ///     wont prevent our replacements though restart
    /// </summary>
    public class Win10UserUpgradeShim : IOnPreCommit
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(Win10UserUpgradeShim));

        private readonly IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();
        /// <summary>
        /// Fetched once per commit before the loop, and read by SetBackgroundAppsKeySecurity for
        /// every hive.
        /// </summary>
        byte[] inheritAllSecurity;

        public void OnPreCommit(CommitParameters commitParameters)
        {
            if (!IsRelevantOperation(commitParameters))
            {
                logger.Debug("Irrelevant operation, doing nothing");
                return;
            }
            if (!RelevantOs(commitParameters))
            {
                logger.Debug("Irrelevant OS version, doing nothing");
                return;
            }
            // All three checks return before any hive is touched.
            if (!IsBuildNumberUpdated(commitParameters))
            {
                logger.Debug("No build number update detected, doing nothing");
                return;
            }

            inheritAllSecurity = T.Self.GetWin32Security().GetInheritAllSecurity();
            IVssSnapshot vssSnapshot = T.Self.GetVssSnapshot();
            string[] userHivePaths = T.Self.CreateBeeKeeper().GetLocalAndDomainNtuserHivePaths();
            // Each path is handled on its own, so a failure in one user's hive does not stop the
            // others.
            foreach (string throughputUserHivePath in userHivePaths)
            {
                StageAndFixSingleUserHive(throughputUserHivePath, vssSnapshot, commitParameters.PivotDrafter);
            }
        }

        private void StageAndFixSingleUserHive(string liveUserHivePath, IVssSnapshot vssSnapshot, IPivotDrafter pivotDrafter)
        {
            logger.DebugFormat("Staging and fixing hive from: {0}", liveUserHivePath);
            // The source is the snapshot copy, which is readable even if the live hive is in use.
            string userHiveInVss = vssSnapshot.VssPath(liveUserHivePath);
            string userHiveInScratchpad = TranslateToScratchPadPath(liveUserHivePath);
            // The mirrored parent folder under the scratchpad must exist before the clone.
            if (!SafeCreateDirectory(PathUtils.DirName(userHiveInScratchpad)))
            {
                return;
            }
            if (!SafeCloneFileWithMeta(userHiveInVss, userHiveInScratchpad))
            {
                return;
            }
            // Only a hive that was cloned successfully is loaded and scheduled.
            FixUserHive(liveUserHivePath, pivotDrafter, userHiveInScratchpad);
        }

        private void FixUserHive(string liveUserHivePath, IPivotDrafter pivotDrafter, string userHiveInScratchpad)
        {
            // Disposing the loaded hive at the end of this block releases it before the move is
            // scheduled.
            using (ILoadedHive hive = SafeCreateLoadedHive(userHiveInScratchpad))
            {
                if (hive == null)
                {
                    logger.WarnFormat("Failed loading user hive from '{0}'", userHiveInScratchpad);
                    return;
                }

                // A missing key means no replacement is scheduled, and the live hive stays
                // untouched.
                if (!SetBackgroundAppsKeySecurity())
                {
                    return;
                }
            }

            logger.DebugFormat("Scheduling replace of '{0}' with fixed hive from '{1}'", liveUserHivePath, userHiveInScratchpad);
            pivotDrafter.MoveFileAfterBoot(userHiveInScratchpad, liveUserHivePath);
            // Runs only after the move is scheduled, so logs are cleaned only for hives that will
            // be replaced.
            T.Self.CleanHiveLogs(liveUserHivePath, pivotDrafter);
        }

        private bool SetBackgroundAppsKeySecurity()
        {
            // The root name must match the one passed to CreateLoadedHive, because the loaded hive
            // is opened under HKEY_LOCAL_MACHINE by that name.
            string backgroundAppsKeyPath = PathUtils.FullPath("MirageUser", 
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\BackgroundAccessApplications");
            using (INativeKey backgroundAppsKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, backgroundAppsKeyPath, Win32Defs.RegSAM.AllAccess))
            {
                if (backgroundAppsKey == null)
                {
                    logger.InfoFormat("Unable to open key '{0}', not fixing security", backgroundAppsKeyPath);
                    return false;
                }
                logger.DebugFormat("Replacing security of '{0}' to: inherit all security", backgroundAppsKeyPath);
                // An exception here is not caught and propagates out of OnPreCommit.
                backgroundAppsKey.SetSecurityBuffer(inheritAllSecurity);
            }
            return true;
        }

        private bool SafeCreateDirectory(string dirPath)
        {
            try
            {
                win32FileSystem.CreateDirectory(dirPath);
                return true;
            }
            catch (FileWin32Exception ex)
            {
                logger.WarnFormat("Unable to create directory '{0}', Error: {1}", dirPath, ex.Message);
                return false;
            }
        }

        private bool SafeCloneFileWithMeta(string userHiveInVss, string userHiveInScratchpad)
        {
            try
            {
                // Copies with metadata, so the staged file keeps the original's attributes and
                // security.
                win32FileSystem.CloneFileWithMeta(userHiveInVss, userHiveInScratchpad);
                return true;
            }
            catch (UtilityWrapperException ex)
            {
                logger.WarnFormat("Unable to copy {0} to {1}, Error: {2}", userHiveInVss, userHiveInScratchpad, ex.Message);
                return false;
            }
        }

        private static ILoadedHive SafeCreateLoadedHive(string userHiveInScratchpad)
        {
            try
            {
                // Loads the scratchpad copy, not the live file, under the same name
                // SetBackgroundAppsKeySecurity opens.
                return T.Self.CreateLoadedHive("MirageUser", userHiveInScratchpad);
            }
            catch (Win32Exception win32Ex)
            {
                string errorMessage = String.Format("Error creating loaded hive from '{0}'", userHiveInScratchpad);
                logger.Error(errorMessage, win32Ex);
                return null;
            }
        }

        private static bool IsRelevantOperation(CommitParameters commitParameters)
        {
            return commitParameters.Operation == CommitOperation.DownloadImage;
        }

        private bool RelevantOs(CommitParameters commitParameters)
        {
            // The version is checked against the original hive, while the build numbers below
            // compare both hives.
            OSVersion osVersion = T.Self.GetOsFamilyVersion(commitParameters.LoadedOrigSoftwareHive);
            return OsVersionUtils.IsWin10OrLaterAnyBitness(osVersion);
        }

        private bool IsBuildNumberUpdated(CommitParameters commitParameters)
        {
            string origBuildNumber = GetBuildNumberFromHive(commitParameters.LoadedOrigSoftwareHive);
            string mergedBuildNumber = GetBuildNumberFromHive(commitParameters.LoadedMergedSoftwareHive);
            // A missing value in either hive counts as no update, so the shim does nothing.
            if (String.IsNullOrEmpty(origBuildNumber))
            {
                logger.Warn("Invalid build numver value in Orig hive, assuming no build number update");
                return false;
            }
            if (String.IsNullOrEmpty(mergedBuildNumber))
            {
                logger.Warn("Invalid build numver value in Merged hive, assuming no build number update");
                return false;
            }
            // For example, "100" against "200" returns true, and "100" against "100" returns
            // false.
            return !origBuildNumber.Equals(mergedBuildNumber, StringComparison.OrdinalIgnoreCase);
        }

        private static string TranslateToScratchPadPath(string liveUserHivePath)
        {
            string scratchpadRoot =  T.Self.GetPathLore().GetPath(SpecialPath.ScratchpadPath);
            // The live path minus its volume part is appended to the scratchpad root, so each
            // user's hive gets a distinct mirrored location.
            string unvolumizedUserHivePath =  PathUtils.UnvolumizedPath(liveUserHivePath);
            return PathUtils.FullPath(scratchpadRoot, unvolumizedUserHivePath);
        }

        private string GetBuildNumberFromHive(string hivePrefix)
        {
            string currentVersionNtKeyPath = PathUtils.FullPath(hivePrefix, "Microsoft\\Windows NT\\CurrentVersion");
            return T.Self.GetRegistryStringValue(Win32Defs.HKEY_LOCAL_MACHINE, currentVersionNtKeyPath, "CurrentBuildNumber");
        }
    }
}
