/*
 * Partition view whose DiskNumber is UInt32 while IWmiDisk.Number is int, so code matching
 * partitions to disks mixes signed and unsigned types.
 */
using System;

namespace Ralsalia.Desktop.Tee
{
    public interface IWmiPartition
    {
        UInt32 DiskNumber { get; }
        UInt32 PartitionNumber { get; }
        char DriveLetter { get; }
        Int64 SizeInMB { get; }

        void SetActive();
    }
}
