/*
 * Wipes and repartitions the disk recommended for the future OS, then formats the volume with
 * drive letter C. Go clears the disk, initializes it, creates an MBR partition and formats the
 * volume, holding the disk object throughout; the using block disposes it when Go ends. The disk
 * is found by matching its number among the fixed disks. Non-matching disks are disposed during
 * the search, and no match throws.
 */
using System;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    public class DiskRealignment
    {
        public void Go()
        {
            using (var bootDisk = GetDesiredBootDisk())
            {
                bootDisk.Clear();
                bootDisk.Initialize();
                bootDisk.CreateMbrPartition();
                FormatVolume();
            }
        }

        private IWmiDisk GetDesiredBootDisk()
        {
            var diskNumber = T.Self.RecommendDiskForFutureOs();
            logger.TraceFormat("Desired disk number is: {0}", diskNumber);

            return DiskIdToDisk(diskNumber);
        }

        private void FormatVolume()
        {
            var volumes = storageWmiUtils.GetVolumes();

            foreach (var volume in volumes)
            {
                if (BootDisk.IsDriveC(volume.DriveLetter))
                {
                    // Only the first volume found as drive C is formatted; after the loop the
                    // whole volume list is disposed.
                    volume.Format(false, true, true);
                    break;
                }
            }

            WmiVolume.DisposeVolumes(volumes);
        }

        private IWmiDisk DiskIdToDisk(uint desiredDiskId)
        {
            IWmiDisk res = null;
            var disks = storageWmiUtils.GetFixedDisks();
            foreach (var disk in disks)
            {
                // Each disk whose number differs is disposed right away; only the matching one is
                // returned to the caller, who must dispose it.
                if (disk.Number != desiredDiskId)
                {
                    disk.Dispose();
                    continue;
                }
                res = disk;
            }

            if (null != res) return res;

            throw new Exception("Did not find disk for repartitioning!");
        }

        private readonly IStorageWmiUtils storageWmiUtils = T.Self.GetStorageWmiUtils();
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (DiskRealignment));
    }
}
