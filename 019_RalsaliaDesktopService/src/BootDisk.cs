/*
 * Chooses which disk number the future OS should go on, using WMI disk and partition data. The
 * preferred choice is the disk holding drive C:; if that lookup fails for any reason, the first
 * fixed disk flagged as a boot disk is used, then the first fixed disk of any kind, and finally
 * disk 0. It can also return the disk and partition numbers of drive C:, and in that case failures
 * are passed on to the caller.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    public class BootDisk
    {
        private const uint DefaultBootDiskNumber = 0;
        private static readonly Ralsalia.Common.Logger.ILogger logger = Ralsalia.Common.Logger.LogFactory.GetLogger(typeof(BootDisk));

        public IStorageWmiUtils storageWmiUtils = T.Self.GetStorageWmiUtils();

        public uint RecommendDiskForFutureOs()
        {
            // Any exception here, including not finding a C: partition, is logged and answered by
            // the boot disk search.
            IEnumerable<IWmiPartition> partitions = null;
            try
            {
                partitions = storageWmiUtils.GetPartitions();
                return GetDiskNumberForDriveC(partitions);
            }
            catch (Exception e)
            {
                logger.TraceFormat("Exception while searching disk for drive C:, Error: {0}", e.Message);
                return GetBootDiskOrSubstitute();
            }
        }

        public uint GetBootDiskOrSubstitute()
        {
            IEnumerable<IWmiDisk> fixedDisks = null;
            try
            {
                // The disks are disposed in the finally block whether the search succeeds or
                // throws.
                fixedDisks = storageWmiUtils.GetFixedDisks();
                return UnsafeGetBootDiskOrSubstitute(fixedDisks);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Exception while searching computer boot disk - returning fallback disk number {0}, Error: {1}", DefaultBootDiskNumber, e.Message);
                // Also reached when no fixed disk exists at all, because
                // UnsafeGetBootDiskOrSubstitute then throws.
                return DefaultBootDiskNumber;
            }
            finally
            {
                if (fixedDisks != null)
                {
                    WmiDisk.DisposeDisks(fixedDisks);
                }
            }
        }

        /// <summary>
        /// Unlike RecommendDiskForFutureOs there is no fallback: if no partition has drive letter
        /// C, the exception reaches the caller.
        /// </summary>
        public void GetPartitionParamsForDriveC(out uint diskNumber, out uint partitionNumber)
        {
            var partitions = storageWmiUtils.GetPartitions();
            var driveCPartition = GetPatitionForDriveC(partitions);
            diskNumber = driveCPartition.DiskNumber;
            partitionNumber = driveCPartition.PartitionNumber;
        }

        private uint UnsafeGetBootDiskOrSubstitute(IEnumerable<IWmiDisk> fixedDisks)
        {
            logger.DebugFormat("Searching for fixed disk with boot flag.");
            uint bootDisk;
            // Two passes over the same disk list: the first looks for the boot flag, and the
            // second takes whichever fixed disk comes first.
            if (FindBootDisk(fixedDisks, out bootDisk))
            {
                return bootDisk;
            }

            logger.WarnFormat("Could not find fixed disk with boot flag. Searching for any fixed disk");
            if (FindFirstDisk(fixedDisks, out bootDisk))
            {
                return bootDisk;
            }

            throw new Exception("No fixed disks were found");
        }

        private bool FindFirstDisk(IEnumerable<IWmiDisk> disks, out uint bootDisk)
        {
            // Returns on the first item, so the result is the first disk in enumeration order.
            foreach (var disk in disks)
            {
                logger.TraceFormat("Found fixed disk '{0}'", disk.Number);
                bootDisk = (uint)disk.Number;
                return true;
            }

            bootDisk = 0;
            return false;
        }

        private bool FindBootDisk(IEnumerable<IWmiDisk> disks, out uint bootDisk)
        {
            foreach (var disk in disks)
            {
                if (IsNonBootDisk(disk))
                {
                    continue;
                }

                bootDisk = (uint)disk.Number;
                return true;
            }

            bootDisk = 0;
            return false;
        }

        private static bool IsNonBootDisk(IWmiDisk currentDisk)
        {
            return !currentDisk.BootFromDisk;
        }
        
        private uint GetDiskNumberForDriveC(IEnumerable<IWmiPartition> partitions)
        {
            var driveCPartition = GetPatitionForDriveC(partitions);
            return driveCPartition.DiskNumber;
        }

        private IWmiPartition GetPatitionForDriveC(IEnumerable<IWmiPartition> partitions)
        {
            // The first partition whose letter is C or c wins; any further matches are ignored.
            foreach (var partition in partitions)
            {
                if (IsDriveC(partition.DriveLetter))
                {
                    logger.DebugFormat("Found disk with drive C: {0}, partition: {1}", partition.DiskNumber, partition.PartitionNumber);
                    return partition;
                }
            }
            throw new Exception("Could not find disk with drive C");
        }

        public static bool IsDriveC(uint driveLetterProperty)
        {
            // The drive letter arrives as a numeric code and is compared with the char codes of
            // 'C' and 'c'.
            return driveLetterProperty == 'C' || driveLetterProperty == 'c';
        }
    }
}
