/*
 * Picks the drive letter of a partition on one disk that is large enough and formatted NTFS, for
 * the disk number given to the constructor. The constructor takes a snapshot of the NTFS drive
 * letters and reads the minimum size from configuration, so an existing instance does not see
 * later changes to volumes or settings. SearchForSuitableVolume walks the partitions in the order
 * WMI returns them and returns the first letter that passes every check. It returns '\0' when none
 * passes or when any exception is raised.
 */
using System;
using System.Collections.Generic;

using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    public class VolumeConsigliere
    {
        /// <summary>
        /// Assigned in the constructor and used there and in SearchForSuitableVolume to fetch NTFS
        /// letters and partitions.
        /// </summary>
        public IStorageWmiUtils storageWmiUtils;

        private readonly long minimumSelectablePartitionSizeInMB;
        private readonly List<Char> ntfsVolumes;
        private readonly UInt32 selectedDiskNumber;

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(VolumeConsigliere));

        public VolumeConsigliere(UInt32 diskNumber, IConfiguration configuration)
        {
            storageWmiUtils = T.Self.GetStorageWmiUtils();            
            // Taken once here; IsNonNtfsPartition checks partition letters against this list
            // instead of querying again.
            ntfsVolumes = storageWmiUtils.GetNtfsVolumeLetters();
            minimumSelectablePartitionSizeInMB = GetMinimumSelectablePartitionSizeInMB(configuration);
            selectedDiskNumber = diskNumber;
        }

        public char SearchForSuitableVolume()
        {
            IEnumerable<IWmiPartition> partitions = null;
            try
            {
                partitions = storageWmiUtils.GetPartitions();
                // Exceptions from both fetching and walking the partitions are caught below, so a
                // failure reaches the caller as '\0', the same value as finding nothing.
                return UnsafeSearchSuitableVolume(partitions);
            }
            catch (Exception e)
            {
                logger.WarnFormat(
                    "Exception while searching for suitable volume on disk {0}, Error: {1}",
                    selectedDiskNumber, e.Message);
                return '\0';
            }
        }

        private char UnsafeSearchSuitableVolume(IEnumerable<IWmiPartition> partitions)
        {
            foreach (var currentPartition in partitions)
            {
                logger.Trace("UnsafeSearchSuitableVolume enumerating partition");
                if (IsSuitablePartition(currentPartition))
                {
                    logger.DebugFormat("Found matching volume with letter: {0}", currentPartition.DriveLetter);
                    // First match wins; later partitions are not examined.
                    return currentPartition.DriveLetter;
                }
            }
            return '\0';
        }

        private long GetMinimumSelectablePartitionSizeInMB(IConfiguration configuration)
        {
            return configuration.GetConfigLong("minimumViableSystemPartitionSizeMB");
        }

        private bool IsSuitablePartition(IWmiPartition currentPartition)
        {
            // Checks run in this order and stop at the first failure, so the size, letter and NTFS
            // trace lines appear only for partitions on the selected disk.
            if (PartitionNotOnSelectedDisk(currentPartition))
            {
                return false;
            }

            if (PartitionTooSmall(currentPartition))
            {
                return false;
            }

            if (IsEmptyDriveLetter(currentPartition))
            {
                return false;
            }

            if (IsNonNtfsPartition(currentPartition))
            {
                return false;
            }
            return true;
        }

        private static bool IsEmptyDriveLetter(IWmiPartition currentPartition)
        {
            bool result = (currentPartition.DriveLetter == '\0');
            logger.TraceFormat("Volume drive letter is '{0}', Empty? {1}", currentPartition.DriveLetter, result);
            return result;
        }

        private bool IsNonNtfsPartition(IWmiPartition currentPartition)
        {
            // A partition whose letter is absent from the constructor's list counts as non-NTFS,
            // including one that is NTFS but got its letter after this object was built.
            bool result = ntfsVolumes.Contains(currentPartition.DriveLetter);
            logger.TraceFormat("Is NTFS Partition? {0}", result);
            return !result;
        }

        private bool PartitionTooSmall(IWmiPartition currentPartition)
        {
            logger.TraceFormat("PartitionTooSmall partitionSizeMB={0} minimum={1}",
                currentPartition.SizeInMB, minimumSelectablePartitionSizeInMB);
            // Example: with a minimum of 20480, a 20000 MB partition is rejected and a partition
            // of exactly 20480 MB is accepted.
            return currentPartition.SizeInMB < minimumSelectablePartitionSizeInMB;
        }

        private bool PartitionNotOnSelectedDisk(IWmiPartition currentPartition)
        {
            logger.TraceFormat("PartitionNotOnSelectedDisk diskNumber={0} computerStartDisk={1}",
                currentPartition.DiskNumber, selectedDiskNumber);
            return selectedDiskNumber != currentPartition.DiskNumber;
        }
    }
}
