/*
 * Reads disks, partitions and volumes from the Storage WMI namespace on the local machine and
 * wraps each instance in a typed object. Every query goes through GetClassInstances with a class
 * name, and each public method copies the results into a list before returning. GetFixedDisks
 * drops disks on USB, SD or MMC buses. GetNtfsVolumeLetters reduces the volume list to the letters
 * of NTFS volumes that have a letter, and releases the volume objects before returning.
 */
using System.Collections.Generic;
using System.Management;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    public class StorageWmiUtils : IStorageWmiUtils
    {
        private const string DiskWmiClassName = "MSFT_Disk";
        private const string PartitionWmiClassName = "MSFT_Partition";
        private const string VolumeWmiClassName = "MSFT_Volume";
        /// <summary>
        /// The local machine's storage namespace; all three class names are queried in this scope.
        /// </summary>
        private const string StorageWmiScope = @"\\.\root\Microsoft\Windows\Storage";

        /// <summary>
        /// StorageWmi 'bus type' code representing a disk drive connected via the USB bus.
        /// </summary>
        private const int USB_BUS_TYPE = 7;
        /// <summary>
        /// StorageWmi 'bus type' code representing a memory card drive connected via the SD bus.
        /// </summary>
        private const int SD_CARD_BUS_TYPE = 12;
        /// <summary>
        /// StorageWmi 'bus type' code representing a memory card drive connected via the MMC bus.
        /// </summary>
        private const int MMC_BUS_TYPE = 13;
        
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (StorageWmiUtils));

        public IEnumerable<IWmiDisk> GetFixedDisks()
        {
            List<IWmiDisk> wmiDisks = new List<IWmiDisk>();
            IWmiDisk newDisk;
            foreach (var diskInstance in GetDiskInstances())
            {
                newDisk = new WmiDisk(diskInstance);
                // Only the three removable bus codes exclude a disk; every other bus type,
                // including any code not listed here, counts as fixed.
                if (!IsRemoveableDisk(newDisk))
                {
                    wmiDisks.Add(newDisk);
                }
            }
            return wmiDisks;
        }

        /// <summary>
        /// Example: a disk reporting bus type 7 is treated as removable and left out, while one
        /// reporting bus type 11 is kept.
        /// </summary>
        private bool IsRemoveableDisk(IWmiDisk disk)
        {
            switch ((ulong)disk.BusType)
            {
                case USB_BUS_TYPE:
                case SD_CARD_BUS_TYPE:
                case MMC_BUS_TYPE:
                    return true;
                default:
                    return false;
            }
        }

        private IEnumerable<IManagementObject> GetDiskInstances()
        {
            return GetClassInstances(DiskWmiClassName);
        }

        public IEnumerable<IWmiPartition> GetPartitions()
        {
            List<IWmiPartition> wmiPartitions = new List<IWmiPartition>();
            foreach (var partitionInstance in GetPartitionInstances())
            {
                // No filtering: every partition instance is wrapped and returned.
                wmiPartitions.Add(new WmiPartition(partitionInstance));
            }
            return wmiPartitions;
        }

        private IEnumerable<IManagementObject> GetPartitionInstances()
        {
            return GetClassInstances(PartitionWmiClassName);
        }

        public IEnumerable<IWmiVolume> GetVolumes()
        {
            List<IWmiVolume> wmiVolumes = new List<IWmiVolume>();
            foreach (var partitionInstance in GetVolumeInstances())
            {
                wmiVolumes.Add(new WmiVolume(partitionInstance));
            }
            return wmiVolumes;
        }

        private IEnumerable<IManagementObject> GetVolumeInstances()
        {
            return GetClassInstances(VolumeWmiClassName);
        }

        private IEnumerable<IManagementObject> GetClassInstances(string className)
        {
            // A new management class is created on each call, so every public method queries WMI
            // again instead of reusing earlier results.
            var diskClass = T.Self.CreateManagementClass(StorageWmiScope, className);
            return diskClass.GetInstances();
        }

        public List<char> GetNtfsVolumeLetters()
        {
            List<char> volumeLetters = new List<char>();
            IEnumerable<IWmiVolume> volumes = GetVolumes();
            foreach (var currVolume in volumes)
            {
                // A drive letter of '\0' marks a volume with no letter. The file system name must
                // equal "NTFS" exactly, since == is a case-sensitive comparison.
                if ((currVolume.DriveLetter != '\0') 
                    && (currVolume.FileSystem == "NTFS"))
                {
                    logger.TraceFormat("Found NTFS volume with drive letter '{0}'", currVolume.DriveLetter);
                    volumeLetters.Add(currVolume.DriveLetter);
                }
            }
            // NOTE: This is just an optimization to allow fast track release of resources
            WmiVolume.DisposeVolumes(volumes);
            // The volume objects were disposed just above; only the copied letters leave this
            // method.
            return volumeLetters;
        }
    }
}
