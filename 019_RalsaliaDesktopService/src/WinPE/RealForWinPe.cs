/*
 * Real for the WinPE environment. It supplies alloy implementations of the throttler, VSS
 * snapshot, motion detector, modification mailbox, restarter and notifier. It returns empty or
 * neutral results for data not gathered here: no DLL product ids, no security products, a null
 * machine SID, empty directory groups, and no file encryption. Disk, volume, boot, logging,
 * upgrade and pivot work goes to dedicated helper classes. The throttler, modification mailbox and
 * safe notifier fields stay null until CreateThrottler, CreateModificationMailbox and
 * CreateDesktopServiceSingletons assign them. The static upgrade flag set by SelfUpgrade is passed
 * on when a malfunction is recorded.
 */
using System;
using System.Security.Principal;
using System.ServiceProcess;
using Ralsalia.Agent;
using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Common.WinPE;
using Ralsalia.Desktop.Notification;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service.WinPE
{
    public class RealForWinPe : Real
    {
        /// <summary>
        /// Stays null until CreateModificationMailbox runs; GetModificationMailbox returns the
        /// field as it is.
        /// </summary>
        private ModificationMailboxAlloy modificationMailboxAlloy;
        private VssSnapshotAlloy vssSnapshotAlloy;
        private MotionDetectorAlloy motionDetectorAlloy;
        private ThrottlerAlloy throttlerAlloy;
        private INotifier safeNotifier;
        /// <summary>
        /// Static, so it is shared by every instance. It is set only by SelfUpgrade and never
        /// cleared in this class.
        /// </summary>
        private static bool upgradeInProgress = false;
        private static object upgradeLock = new object();
        private IWinPeApi winPeApi;
        private IWindowsRestarter windowsRestarter;

        public RealForWinPe()
        {
            vssSnapshotAlloy = new VssSnapshotAlloy();
            motionDetectorAlloy = new MotionDetectorAlloy();
            winPeApi = new WinPeApi();
            windowsRestarter = new WindowsRestarterAlloy();
        }

        public override IThrottler GetThrottler()
        {
            CheckSingleton(throttlerAlloy);
            return throttlerAlloy;
        }

        public override IThrottler CreateThrottler()
        {
            // Each call replaces the previous throttler, and GetThrottler returns the most recent
            // one.
            throttlerAlloy = new ThrottlerAlloy();
            return throttlerAlloy;
        }

        public override IVssSnapshot GetVssSnapshot()
        {
            return vssSnapshotAlloy;
        }

        public override IModificationMailbox GetModificationMailbox()
        {
            return modificationMailboxAlloy;
        }

        public override IModificationMailbox CreateModificationMailbox()
        {
            modificationMailboxAlloy = new ModificationMailboxAlloy();
            return modificationMailboxAlloy;
        }

        public override string GetFolderPath(Environment.SpecialFolder folder)
        {
            return PathArbitrator.GetFolderPath(folder);
        }

        public override string GetSpecialFolderAsDefaultUser(int nFolder)
        {
            return PathArbitrator.GetSpecialFolderAsDefaultUser(nFolder);
        }

        public override void MalfunctionExit(string reason)
        {
            // Passes along whether SelfUpgrade has started, so a malfunction during an upgrade is
            // recorded that way.
            MalfunctionHandler.SetMalfunctionState(reason, upgradeInProgress);
        }

        public override string GetSystemTempPath()
        {
            return PathArbitrator.GetSystemTempPath();
        }

        public override IMotionDetector GetMotionDetector()
        {
            return motionDetectorAlloy;
        }

        /// <summary>
        /// Returns the single detector built in the constructor, so Create and Get hand out the
        /// same object.
        /// </summary>
        public override IMotionDetector CreateMotionDetector()
        {
            return motionDetectorAlloy;
        }

        public override void InstallPivot()
        {
        }

        /// <summary>
        /// It is abstracted because in the winPE we may restart, yet we need to have restart mailbox to signal
        /// before cleanup and dispose
        /// </summary>
        public override IWindowsRestarter GetWindowsRestarter()
        {
            return windowsRestarter;
        }

        public override bool IsBareMetalMirage()
        {
            return true;
        }

        public override DllProductId[] CollectDllProductIdsMap()
        {
            return new DllProductId[0];
        }

        public override AddRemoveProgram[] MineAddRemoveProgram(string hivePrefix)
        {
            // The comparison is exact and case-sensitive: only "SOFTWARE" yields an empty list,
            // while any other prefix, including "software", is mined.
            if (hivePrefix == "SOFTWARE")
                return new AddRemoveProgram[0];

            return AddRemoveProgramMiner.CollectAddRemovePrograms(hivePrefix);
        }

        public override SecurityProducts CollectSecurityProducts()
        {
            return new SecurityProducts();
        }

        public override SecurityIdentifier GetMachineSid()
        {
            return null;
        }

        public override string GetActiveDirectoryGroups()
        {
            return string.Empty;
        }

        public override INotifier GetSafeNotifier()
        {
            CheckSingleton(safeNotifier);
            return safeNotifier;
        }

        public override void CreateDesktopServiceSingletons()
        {
            // The base singletons are created first, and the safe notifier is added after them.
            base.CreateDesktopServiceSingletons();
            safeNotifier = new EmperorSafeNotifier();
        }

        public override void RunPostOperationExternalTools(CommitOperation commitOperation)
        {
            new UnderTaker(commitOperation).Undertake();
        }

        public override void RunPivotInline()
        {
            new PivotConductor().RunPivot();
        }

        public override void SelfUpgrade()
        {
            // The flag is set before deployment begins, so a malfunction raised during the
            // deployment is reported as happening during an upgrade.
            upgradeInProgress = true;
            new WinPeClientDeployer().DeployForUpgrade(Promotion.DownloadOnly());
        }

        public override string DownloadBundle()
        {
            return Promotion.DownloadOnly();
        }

        public override bool AssignLetterToFutureOsVolume()
        {
            return new VolumeContractor(new Win32FileSystem()).AssignLetterToFutureOsVolume();
        }

        public override string CollectSysreport()
        {
            return SysreportExcavator.CollectBareMetalSysreport();
        }

        public override IWinPeApi GetWinPeApi()
        {
            return winPeApi;
        }

        public override bool CreatePageFile()
        {
            return new MemoryMason().Go();
        }

        public override bool ShouldEncryptFile(ManifestNode node)
        {
            return false;
        }

        public override PhysicalDisk[] CollectPhysicalDisks()
        {
            // Returns an empty array when the census finds no disk matching the recommended boot
            // disk number.
            return new PhysicalDisksCensus().PhysicalDisksList().ToArray();
        }

        public override string RecommendVolumeForFutureOs(IWin32FileSystem win32FileSystem)
        {
            return new SystemSeeker(win32FileSystem).RecommendFutureOsVolume();
        }

        public override bool SwapVolumeLetters(char sourceLetter, char targetLetter)
        {
            return new VolumeSwinger(new Win32FileSystem()).SwapVolumeMounts(sourceLetter, targetLetter);
        }

        public override void RepartitionDisk()
        {
            new DiskRealignment().Go();
        }

        public override void ReassignLogsToSystemVolume(DateTime timeStamp)
        {
            LogsShifter.AssignLoggersToSystemVolume(timeStamp);
        }

        public override void SetupEnvironmentForDownload()
        {
            new DeeNine().Go();
        }

        public override uint RecommendDiskForFutureOs()
        {
            return new BootDisk().RecommendDiskForFutureOs();
        }

        public override uint GetBootDiskOrSubstitute()
        {
            return new BootDisk().GetBootDiskOrSubstitute();
        }

        public override char SearchForSuitableVolumeOnDisk(uint diskNumber)
        {
            // A fresh Configuration and consigliere are built on each call, so no search state
            // carries over between disks.
            var config = new Configuration();
            return new VolumeConsigliere(diskNumber, config).SearchForSuitableVolume();
        }

        public override IEventLogger GetLocalEventLogger()
        {
            // Unlike the other getters, this one creates a new logger on every call.
            return new LocalEventLoggerAlloy();
        }

        public override bool ShouldCollectFixedDriveInfo(IDriveInfo info)
        {
            return FixedDriveBouncer.ShouldCollectDrive(info);
        }

        public override void UnlockDataDirectory()
        {
            DriverHandshake.UnlockDataDirectory();
        }

        public override bool FileExists(string path)
        {
            // File.Exists returns false instead of throwing for a null or invalid path, a
            // directory, or a file the caller may not read.
            return System.IO.File.Exists(path);
        }
    }
}
