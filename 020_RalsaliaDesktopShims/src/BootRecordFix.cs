using System;
using Microsoft.Win32;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// Schedules boot record rewrites for the system disk and volume through the pivot drafter. All
    /// device paths are resolved once in the constructor.
    /// </summary>
    public class BootRecordFix : IBootRecordFix
    {
        private readonly IPivotDrafter pivotDrafter;
        private readonly IPreCommitReport report;

        private char systemDriveLetter;
        private uint systemDiskNumber;
        private string systemDiskDevicePath;
        private string systemVolumeDevicePath;
        private string systemPartitionPath;

        private static ILogger logger = LogFactory.GetLogger(typeof(BootRecordFix));
        private bool initializedOk;

        public BootRecordFix(IPivotDrafter pivotDrafter, IPreCommitReport report)
        {
            this.pivotDrafter = pivotDrafter;
            this.report = report;
            // Short-circuit order matters: each step uses fields set by the one before it, the
            // drive letter feeds the disk number, which feeds the disk device path. If any step
            // fails, every Force method becomes a silent no-op.
            initializedOk = GetSystemDriverLetter() && GetDiskNumber() &&
                         GetDiskDevicePath() && GetVolumeDevicePath() && GetSystemPartition();
        }


        public void ForceWin10BootRecords()
        {
            if (!initializedOk)
            {
                return;
            }
            logger.InfoFormat("Scheduling Windows 10 boot record change for disk {0} and volume {1}",
                systemDiskDevicePath,
                systemVolumeDevicePath);
            pivotDrafter.ForceWin10BootRecords(systemDiskDevicePath, systemVolumeDevicePath);
        }

        /// <summary>
        /// Targets the system partition instead of the Windows volume, for layouts where boot files
        /// live on a separate partition.
        /// </summary>
        public void ForceWin10BootRecordsOnSystemPartition()
        {
            if (!initializedOk)
            {
                return;
            }
            logger.InfoFormat("Scheduling Windows 10 system partition boot record change for disk {0} and volume {1}",
                systemDiskDevicePath,
                systemPartitionPath);
            // systemPartitionPath stays null on XP because GetSystemPartition skips the lookup, so
            // this variant is only meaningful on later versions.
            pivotDrafter.ForceWin10BootRecords(systemDiskDevicePath, systemPartitionPath);
        }


        public void ForceWin8BootRecords()
        {
            if (!initializedOk)
            {
                return;
            }
            logger.InfoFormat("Scheduling Windows 8 boot record change for disk {0} and volume {1}",
                systemDiskDevicePath,
                systemVolumeDevicePath);
            pivotDrafter.ForceWin8BootRecords(systemDiskDevicePath, systemVolumeDevicePath);
        }
        
        public void ForceWin8BootRecordsOnSystemPartition()
        {
            if (!initializedOk)
            {
                return;
            }
            logger.InfoFormat("Scheduling Windows 8 system partition boot record change for disk {0} and volume {1}",
                systemDiskDevicePath,
                systemPartitionPath);
            pivotDrafter.ForceWin8BootRecords(systemDiskDevicePath, systemPartitionPath);
        }

        public void ForceWin7BootRecords()
        {
            if (!initializedOk)
            {
                return;
            }
            logger.InfoFormat("Scheduling Windows 7 boot record change for disk {0} and volume {1}",
                systemDiskDevicePath,
                systemVolumeDevicePath);
            pivotDrafter.ForceWin7BootRecords(systemDiskDevicePath, systemVolumeDevicePath);
        }

        public void ForceVistaBootRecords()
        {
            if (!initializedOk)
            {
                return;
            }
            logger.InfoFormat("Scheduling Windows Vista boot record change for disk {0} and volume {1}",
                systemDiskDevicePath,
                systemVolumeDevicePath);
            pivotDrafter.ForceVistaBootRecords(systemDiskDevicePath,
                                               systemVolumeDevicePath);
        }

        public void ForceXpBootRecords()
        {
            if (!initializedOk)
            {
                return;
            }
            logger.DebugFormat("Scheduling XP boot record change for disk {0} and volume {1}",
                systemDiskDevicePath,
                systemVolumeDevicePath);
            pivotDrafter.ForceXpBootRecords(systemDiskDevicePath,
                                            systemVolumeDevicePath);
        }

        private bool GetSystemDriverLetter()
        {
            string system32_folder = T.Self.GetFolderPath(Environment.SpecialFolder.System);
            // Takes the first character of the System folder path, for example
            // "C:\Windows\System32" gives 'c'. This assumes a drive-letter path.
            systemDriveLetter = system32_folder.ToLowerInvariant()[0];
            return true;
        }

        private bool GetDiskNumber()
        {
            try
            {
                systemDiskNumber = T.Self.GetDiskNumber(systemDriveLetter);
                return true;
            }
            catch (UtilityWrapper.UtilityWrapperException e)
            {
                report.ReportError(DesktopMessageCode.BOOTRECORDFIX_FAIL_GETDISKNUMBER, e.ToString());
                return false;
            }
        }

        private bool GetDiskDevicePath()
        {
            // For example, disk number 0 gives "\??\PhysicalDrive0", which is then resolved to its
            // kernel device name.
            string diskDeviceName = string.Format(@"\??\PhysicalDrive{0}", systemDiskNumber);
            systemDiskDevicePath = T.Self.QuerySymbolicLink(diskDeviceName);
            if (null == systemDiskDevicePath)
            {
                report.ReportError(DesktopMessageCode.BOOTRECORDFIX_FAIL_QUERYSYMBOLICLINK, diskDeviceName);
                return false;
            }
            return true;
        }

        private bool GetVolumeDevicePath()
        {
            // For example, drive letter 'c' gives "\??\c:". It is not resolved through a symbolic
            // link, unlike the disk path.
            systemVolumeDevicePath = string.Format(@"\??\{0}:", systemDriveLetter);
            return true;
        }

        private bool GetSystemPartition()
        {
            if (OsVersionUtils.IsXpAny(T.Self.GetOsFamilyVersion("software")))
            {
                // XP has no separate system partition lookup, so initialization succeeds with
                // systemPartitionPath left null.
                return true;
            }
            return SafeGetSystemPartition();
        }

        private bool SafeGetSystemPartition()
        {
            try
            {
                systemPartitionPath = T.Self.SeekSystemPartitionPath();
                return true;
            }
            catch (Exception e)
            {
                logger.ErrorFormat("GetSystemPartition failed to get system partition, error: {0}", e.Message);
                return false;
            }
        }
    }
}
