/*
 * Lists the machine's fixed physical disks from the storage WMI utilities as PhysicalDisk objects
 * and flags the first one whose number equals T.Self.RecommendDiskForFutureOs as the fallback boot
 * disk. When no disk has that number, MarkFallbackBootDrive throws ArgumentOutOfRangeException,
 * and PhysicalDisksList catches it and returns an empty list. Any other
 * ArgumentOutOfRangeException raised while listing is turned into an empty list the same way.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service.WinPE
{
    public class PhysicalDisksCensus
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(PhysicalDisksCensus));

        public List<PhysicalDisk> PhysicalDisksList()
        {
            try
            {
                return GetPhysicalDisksList();
            }
            catch (ArgumentOutOfRangeException)
            {
                return new List<PhysicalDisk>();
            }
        }

        private List<PhysicalDisk> GetPhysicalDisksList()
        {
            var result = new List<PhysicalDisk>();
            foreach (var disk in T.Self.GetStorageWmiUtils().GetFixedDisks())
            {
                // Each WMI disk object is disposed right after its properties are copied, so the
                // returned PhysicalDisk objects hold no live WMI handles.
                using (disk)
                {
                    var dsk = new PhysicalDisk
                                  {
                                      BootFromDisk = disk.BootFromDisk,
                                      AllocatedSize = disk.AllocatedSize,
                                      Size = disk.Size,
                                      Number = disk.Number,
                                      NumberOfPartitions = disk.NumberOfPartitions,
                                      PartitionStyle = disk.PartitionStyle
                                  };
                    result.Add(dsk);
                }
            }

            MarkFallbackBootDrive(result);
            return result;
        }

        private void MarkFallbackBootDrive(List<PhysicalDisk> result)
        {
            // For example, with disks 0 and 1 and a recommended disk of 1, disk 1 is flagged. With
            // a recommended disk of 3, nothing matches and the method throws.
            var fallbackBootDisk = T.Self.RecommendDiskForFutureOs();
            foreach (PhysicalDisk disk in result)
            {
                if (disk.Number == fallbackBootDisk)
                {
                    disk.IsFallbackBootDisk = true;
                    return;
                }
            }

            logger.ErrorFormat("Boot disk number {0} doesn't exist", fallbackBootDisk);
            throw new ArgumentOutOfRangeException("result",
                                                  string.Format("Boot disk number {0} doesn't exist",
                                                                fallbackBootDisk));
        }
    }
}
