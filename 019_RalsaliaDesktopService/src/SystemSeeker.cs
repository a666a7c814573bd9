/*
 * Finds the volume a future Windows install should use, and the system partition path.
 * RecommendFutureOsVolume first asks BCD for the bootable OS volume device path. It maps that path
 * to a logical drive by comparing each drive's volume device, ignoring case. If that fails, it
 * searches a chosen disk for a suitable volume letter. SeekSystemPartitionPath tries a direct
 * query and falls back to the volume device that holds the system folder. Failures in inner steps
 * are logged and turned into null, so the next fallback can run.
 */
using System;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    public class SystemSeeker
    {
        /// <summary>
        /// Initialized as part of construction, before the constructor body assigns
        /// win32FileSystem.
        /// </summary>
        private readonly IBcdWmiUtils bcdWmiUtils = T.Self.CreateBcdWmiUtils();

        private readonly IWin32FileSystem win32FileSystem;

        private static readonly ILogger logger = LogFactory.GetLogger(typeof (SystemSeeker));

        public SystemSeeker(IWin32FileSystem win32FileSystem)
        {
            this.win32FileSystem = win32FileSystem;
        }

        /// <summary>
        /// Any exception from either lookup stage collapses to null after a warning, so callers
        /// must treat null as "no recommendation".
        /// </summary>
        public string RecommendFutureOsVolume()
        {
            try
            {
                return UnsafeRecommendFutureOsVolume();
            }
            catch (Exception e)
            {
                logger.WarnFormat("Unable to find volume for future windows, error: {0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// A BCD failure yields null rather than an exception, which lets control reach the disk
        /// search. That search returns a char, and '\0' means nothing suitable was found; 'D'
        /// becomes "D:". A BCD hit returns the logical drive string exactly as GetLogicalDrives
        /// gave it.
        /// </summary>
        private string UnsafeRecommendFutureOsVolume()
        {
            string driveLetter = GetSystemDriveLetterFromBCD();
            if (driveLetter != null)
            {
                return driveLetter;
            }
            logger.DebugFormat("Unable to get system drive from BCD, searching for suitable volume..");
            uint diskIndex = T.Self.GetBootDiskOrSubstitute();
            logger.TraceFormat("Going to search suitable volume on disk '{0}'", diskIndex);
            char bestVolumeLetter = T.Self.SearchForSuitableVolumeOnDisk(diskIndex);
            if (bestVolumeLetter != '\0')
            {
                return String.Format("{0}:", bestVolumeLetter);
            }
            throw new Exception("Unable to find suitable windows volume");
        }

        /// <summary>
        /// Also catches the exception TranslateOsVolumePathToDrive throws when no drive matches, so
        /// a missing match becomes null too.
        /// </summary>
        private string GetSystemDriveLetterFromBCD()
        {
            try
            {
                var osVolumePath = bcdWmiUtils.GetBootableOsVolumePath();
                return TranslateOsVolumePathToDrive(osVolumePath);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Unable to find system drive from BCD, error: {0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the first logical drive whose volume device matches; drives that fail or don't
        /// match are skipped, and throwing when none match is what signals failure upward.
        /// </summary>
        private string TranslateOsVolumePathToDrive(string osVolumeDevice)
        {
            var logicalDrives = T.Self.GetLogicalDrives();
            foreach (string logicalDrive in logicalDrives)
            {
                var driveLetter = GetDriveLetterIfOsVolume(osVolumeDevice, logicalDrive);
                if (!String.IsNullOrEmpty(driveLetter))
                {
                    return driveLetter;
                }
            }
            throw new Exception("Failed to find OS volume drive");
        }

        /// <summary>
        /// Isolates each drive, so one drive whose volume device can't be read only logs at trace
        /// level and the loop moves on to the next drive.
        /// </summary>
        private string GetDriveLetterIfOsVolume(string osVolumeDevice, string logicalDrive)
        {
            try
            {
                return UnsafeGetDriveLetterIfOsVolume(osVolumeDevice, logicalDrive);
            }
            catch (Exception e)
            {
                logger.TraceFormat("Logical drive {0} is not a system drive, error: {1}",
                                   logicalDrive, e.Message);
                return null;
            }
        }

        private string UnsafeGetDriveLetterIfOsVolume(string osVolumeDevice, string logicalDrive)
        {
            var volumeDevice = win32FileSystem.GetVolumeDevice(logicalDrive);
            // Ordinal, case-insensitive match, so volume paths that differ only in letter case
            // still count as the same volume; a null volumeDevice simply doesn't match.
            if (osVolumeDevice.Equals(volumeDevice, StringComparison.OrdinalIgnoreCase))
            {
                return logicalDrive;
            }
            return null;
        }

        /// <summary>
        /// Returns the primary query's result when it succeeds. The file-system fallback is not
        /// wrapped, so an exception there reaches the caller.
        /// </summary>
        public String SeekSystemPartitionPath()
        {
            try
            {
                return T.Self.GetSystemPartitionPathVistaOrHigher();
            }
            catch (Exception e)
            {
                // This case happen if there is no system boot records, i.e:
                // - Raw hard drive
                // - Re-partitioned hard drive
                logger.InfoFormat("Failed to get system path. Probably no boot records found because disk was raw or repartitioned, error: {0}", e.Message);
                return GetSystemPartitionPathUsingFileSystem();
            }
        }

        /// <summary>
        /// Reduces the system folder path to its volume directory and returns that volume's device
        /// path, not a drive letter.
        /// </summary>
        private string GetSystemPartitionPathUsingFileSystem()
        {
            logger.Trace("Attempting to get system path using file system");
            String systemDir = T.Self.GetFolderPath(Environment.SpecialFolder.System);
            String systemDriveDir = PathUtils.VolumeDirectory(systemDir);
            return win32FileSystem.GetVolumeDevice(systemDriveDir);
        }
    }
}
