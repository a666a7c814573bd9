/*
 * Storage enumeration in which the returned disks and volumes are IDisposable but partitions are
 * not, and NTFS drive letters come back as chars.
 */
using System.Collections.Generic;
using System.Management;

namespace Ralsalia.Desktop.Tee
{
    public interface IStorageWmiUtils
    {
        IEnumerable<IWmiDisk> GetFixedDisks();
        IEnumerable<IWmiPartition> GetPartitions();
        IEnumerable<IWmiVolume> GetVolumes();
        List<char> GetNtfsVolumeLetters();
    }
}
