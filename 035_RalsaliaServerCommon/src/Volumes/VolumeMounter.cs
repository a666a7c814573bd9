using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem;

namespace Ralsalia.Server.Common.Volumes
{
    /// <summary>
    /// The server's volumes as file systems: a volume's folder on the server's file system (the NAS
    /// one for a share path), its NonSis folder, and its single-instance store (the dedup file
    /// system, turned toward SIS2 and checking the lengths it reads), each store made once and
    /// kept until the volume is unmounted. A store is not mounted on a volume that is unmounted or
    /// malfunctioned, nor on one being removed, unless the caller overrides that; raw and NonSis
    /// access always is. A virtual disk file is mounted through virtdisk.dll, as the drive of
    /// its volume.
    /// </summary>
    public class VolumeMounter : IVolumeMounter
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(VolumeMounter));

        public const string NonSisFolder = "NonSis";
        public const string StorageIdFileName = "StorageId.dat";

        private readonly IServerCommonEnvironment environment;
        private readonly Dictionary<int, MountedVolume> mounted = new Dictionary<int, MountedVolume>();

        /// <summary>
        /// A volume's store, made with its ref count updater delayed and bypassed, and its caches.
        /// </summary>
        private class MountedVolume
        {
            public Volume Volume;
            public IFileSystem Root;
            public IPersistentSisEntriesCache SisCache;
            public IPersistentSisEntriesCache MetaCache;
            public IDedupFileSystem Dedup;
            public IDedupFileSystem NoDelayedRefCount;
        }

        /// <summary>
        /// A volume's folder, with the volume's id as its file system id, so that the volume's
        /// dedup index is found from a file opened on it.
        /// </summary>
        private class VolumeRootFileSystem : MountedFileSystem
        {
            private readonly FileSystemId id;

            public VolumeRootFileSystem(IFileSystem fileSystem, Volume volume)
                : base(fileSystem, volume.Path)
            {
                id = new FileSystemId(volume.Id);
            }

            public override FileSystemId Id
            {
                get { return id; }
            }
        }

        public VolumeMounter(IServerCommonEnvironment environment)
        {
            this.environment = environment;
        }

        private static bool IsShare(string path)
        {
            return path.StartsWith(@"\\", StringComparison.Ordinal);
        }

        public IFileSystem MountRawFileSystem(Volume volume)
        {
            IFileSystem fileSystem = IsShare(volume.Path) && environment.GlobalNasFileSystem != null
                ? environment.GlobalNasFileSystem
                : environment.GlobalFileSystem;
            return new VolumeRootFileSystem(fileSystem, volume);
        }

        public IFileSystem MountNonSisFileSystem(Volume volume)
        {
            return new MountedFileSystem(MountRawFileSystem(volume), NonSisFolder);
        }

        public IFileSystem MountNonSisFileSystemOverrideOffline(Volume volume)
        {
            return MountNonSisFileSystem(volume);
        }

        private static void CheckState(Volume volume, bool overrideRemoving, bool overrideOffline)
        {
            switch (volume.State)
            {
                case VolumeState.Unmounted:
                    if (!overrideOffline)
                    {
                        throw new RemoteStorageUnmountedByUserException(volume);
                    }
                    break;
                case VolumeState.Malfunctioned:
                    if (!overrideOffline)
                    {
                        throw new RemoteStorageMalfunctionedException(volume);
                    }
                    break;
                case VolumeState.Removing:
                case VolumeState.ForceRemoving:
                    if (!overrideRemoving)
                    {
                        throw new RemoteStorageInRemovingStateException(volume);
                    }
                    break;
            }
        }

        private MountedVolume Mount(Volume volume, bool overrideRemoving, bool overrideOffline)
        {
            CheckState(volume, overrideRemoving, overrideOffline);
            lock (mounted)
            {
                MountedVolume mount;
                if (!mounted.TryGetValue(volume.Id, out mount))
                {
                    logger.InfoFormat("Mounting volume {0}", volume);
                    mount = new MountedVolume { Volume = volume, Root = MountRawFileSystem(volume) };
                    mount.SisCache = environment.LoadPersistentSisEntriesCache(mount.Root);
                    mount.MetaCache = environment.LoadPersistentMetaEntriesCache(mount.Root);
                    mount.Dedup = CreateDedupFileSystem(mount, environment.CreateRefCountUpdater(mount.Root, mount.Root, volume, mount.SisCache), null);
                    mount.NoDelayedRefCount = CreateDedupFileSystem(mount, environment.CreateBypassRefCountUpdater(mount.Root, mount.Root, volume, mount.SisCache), null);
                    mounted.Add(volume.Id, mount);
                }
                return mount;
            }
        }

        private IDedupFileSystem CreateDedupFileSystem(MountedVolume mount, IRefCountUpdater refCountUpdater, IStreamingManifest manifest)
        {
            var context = new DedupFileSystemCreationContext(mount.Volume, mount.Root, environment, refCountUpdater, mount.SisCache, mount.MetaCache);
            var sis2 = new ManifestBasedCachingFileSystem(environment.Sis2FileSystem, environment.ThreadUtils, manifest);
            return new FilePropertiesVerifierFileSystem(new VaneFileSystem(new DedupFileSystem(context), sis2));
        }

        public IFileSystem MountDedupFileSystem(Volume volume)
        {
            return Mount(volume, false, false).Dedup;
        }

        /// <summary>
        /// Each volume's store is its own here, so there is nothing further to fall through to.
        /// </summary>
        public IFileSystem MountDedupFileSystem(Volume volume, bool existsFallThrough)
        {
            return MountDedupFileSystem(volume);
        }

        /// <summary>
        /// A store that asks SIS2 ahead for the entries the manifest names.
        /// </summary>
        public IFileSystem MountDedupFileSystem(Volume volume, IManifest manifest)
        {
            MountedVolume mount = Mount(volume, false, false);
            return CreateDedupFileSystem(mount, environment.CreateRefCountUpdater(mount.Root, mount.Root, volume, mount.SisCache), manifest);
        }

        public IFileSystem MountDedupFileSystemOnCachedManifests(Volume volume, PvdId cvdId)
        {
            return MountDedupFileSystem(volume);
        }

        public IFileSystem MountDedupFileSystemOverrideRemoving(Volume volume)
        {
            return Mount(volume, true, false).Dedup;
        }

        public IFileSystem MountDedupFileSystemOverrideOffline(Volume volume)
        {
            return Mount(volume, true, true).Dedup;
        }

        /// <summary>
        /// The store with its reference counts written at once, not through the transaction log.
        /// </summary>
        public IFileSystem MountDedupFileSystemNoDelayedRefCount(Volume volume)
        {
            return Mount(volume, false, false).NoDelayedRefCount;
        }

        public IDedupIndex MountDedupIndex(Volume volume)
        {
            return Mount(volume, false, false).Dedup;
        }

        public IDedupIndex MountDedupIndex(Volume volume, bool existsFallThrough)
        {
            return MountDedupIndex(volume);
        }

        public IDedupIndex MountDedupIndexOverrideRemoving(Volume volume)
        {
            return Mount(volume, true, false).Dedup;
        }

        /// <summary>
        /// The index of the volume whose file system has the id (a volume's is its volume id).
        /// </summary>
        public IDedupIndex MountDedupIndex(FileSystemId id)
        {
            lock (mounted)
            {
                MountedVolume mount;
                if (mounted.TryGetValue((int)id.Id, out mount))
                {
                    return mount.Dedup;
                }
            }
            Volume volume = environment.Storage.RunQuery(s => environment.CommonStorageOperations.GetVolume(s, (int)id.Id));
            if (volume == null)
            {
                throw new InvalidOperationException(string.Format("No volume has the file system id {0}", id.Id));
            }
            return MountDedupIndex(volume);
        }

        /// <summary>
        /// Forgets the volumes' stores, their pending reference counts written first.
        /// </summary>
        public void UnmountVolumes(IList<int> ids)
        {
            var unmounted = new List<MountedVolume>();
            lock (mounted)
            {
                foreach (int id in ids)
                {
                    MountedVolume mount;
                    if (mounted.TryGetValue(id, out mount))
                    {
                        mounted.Remove(id);
                        unmounted.Add(mount);
                    }
                }
            }
            foreach (MountedVolume mount in unmounted)
            {
                logger.InfoFormat("Unmounting volume {0}", mount.Volume);
                mount.Dedup.ForceFlush(() => { });
            }
        }

        /// <summary>
        /// The volume must hold this storage's id and its own volume id.
        /// </summary>
        public void VerifyGuids(Volume volume)
        {
            Guid storageId = new GuidProvider(MountNonSisFileSystem(volume), StorageIdFileName).StoredGuid;
            if (storageId != environment.StorageId)
            {
                throw new InvalidDataException(string.Format("Volume {0} belongs to storage {1}, not {2}", volume.Path, storageId, environment.StorageId));
            }
            int volumeId = new VolumeIdSerializer().Deserialize(MountRawFileSystem(volume));
            if (volumeId != volume.Id)
            {
                throw new InvalidDataException(string.Format("Volume {0} is volume {1}, not {2}", volume.Path, volumeId, volume.Id));
            }
        }

        /// <summary>
        /// Drops the signatures, by volume id, from the GEN2 data and meta data caches of the volumes
        /// mounted here, so that their entries are read again.
        /// </summary>
        public void UpdatePersistentCaches(IDictionary<int, IEnumerable<Signature>> dataSignatures, IDictionary<int, IEnumerable<Signature>> metaSignatures)
        {
            lock (mounted)
            {
                foreach (MountedVolume mount in mounted.Values)
                {
                    IEnumerable<Signature> signatures;
                    if (dataSignatures != null && dataSignatures.TryGetValue(mount.Volume.Id, out signatures))
                    {
                        foreach (Signature signature in signatures)
                        {
                            mount.SisCache.RemoveFromCache(signature);
                        }
                    }
                    if (metaSignatures != null && metaSignatures.TryGetValue(mount.Volume.Id, out signatures))
                    {
                        foreach (Signature signature in signatures)
                        {
                            mount.MetaCache.RemoveFromCache(signature);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the volume's pending reference counts (its SIS transaction log).
        /// </summary>
        public void SyncSis(Volume volume)
        {
            ((IDedupFileSystem)MountDedupFileSystemOverrideRemoving(volume)).ForceFlush(() => { });
        }

        #region Virtual disks

        private const uint AttachReadOnly = 1;
        private const uint IoctlStorageGetDeviceNumber = 0x2D1080;
        private const string PhysicalDrive = @"\\.\PhysicalDrive";

        private readonly Dictionary<string, IntPtr> virtualDisks = new Dictionary<string, IntPtr>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Device and vendor left unknown: Windows tells a VHD from a VHDX by the file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct VirtualStorageType
        {
            public uint DeviceId;
            public Guid VendorId;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct OpenVirtualDiskParameters
        {
            public int Version;
            public bool GetInfoOnly;
            public bool ReadOnly;
            public Guid ResiliencyGuid;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct AttachVirtualDiskParameters
        {
            public int Version;
            public uint Reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct StorageDeviceNumber
        {
            public uint DeviceType;
            public uint DeviceNumber;
            public uint PartitionNumber;
        }

        [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
        private static extern int OpenVirtualDisk(ref VirtualStorageType type, string path, uint accessMask, uint flags, ref OpenVirtualDiskParameters parameters, out IntPtr handle);

        [DllImport("virtdisk.dll")]
        private static extern int AttachVirtualDisk(IntPtr handle, IntPtr securityDescriptor, uint flags, uint providerSpecificFlags, ref AttachVirtualDiskParameters parameters, IntPtr overlapped);

        [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
        private static extern int GetVirtualDiskPhysicalPath(IntPtr handle, ref int pathSize, StringBuilder path);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string name, uint access, FileShare share, IntPtr security, FileMode mode, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle device, uint code, IntPtr input, int inputSize, out StorageDeviceNumber output, int outputSize, out int returned, IntPtr overlapped);

        private static void Check(int error)
        {
            if (error != 0)
            {
                throw new Win32Exception(error);
            }
        }

        /// <summary>
        /// The disk is attached read-only and its volume gets the drive letter Windows gives it;
        /// the file system is the drive on the disk's number, once it is ready. The disk's handle
        /// is kept: closing it detaches the disk.
        /// </summary>
        public IFileSystem MountVirtualDisk(string path)
        {
            var type = new VirtualStorageType();
            var open = new OpenVirtualDiskParameters { Version = 2, ReadOnly = true };
            var attach = new AttachVirtualDiskParameters { Version = 1 };
            IntPtr handle;
            Check(OpenVirtualDisk(ref type, path, 0, 0, ref open, out handle));
            lock (virtualDisks)
            {
                virtualDisks[path] = handle;
            }
            Check(AttachVirtualDisk(handle, IntPtr.Zero, AttachReadOnly, 0, ref attach, IntPtr.Zero));
            int size = 1024;
            var physical = new StringBuilder(size / 2);
            Check(GetVirtualDiskPhysicalPath(handle, ref size, physical));
            uint disk = uint.Parse(physical.ToString().Substring(PhysicalDrive.Length));
            for (int wait = 0; wait < 30; wait++)
            {
                DriveInfo drive = DriveInfo.GetDrives().FirstOrDefault(d => d.IsReady && DiskNumber(d.Name) == disk);
                if (drive != null)
                {
                    logger.InfoFormat("Virtual disk {0} is mounted on {1}", path, drive.Name);
                    return new MountedFileSystem(environment.GlobalFileSystem, drive.Name);
                }
                environment.ThreadSleepUtils.Sleep(1000);
            }
            throw new IOException(string.Format("The volume of virtual disk {0} got no drive letter", path));
        }

        private static uint? DiskNumber(string drive)
        {
            using (SafeFileHandle volume = CreateFile(@"\\.\" + drive.TrimEnd('\\'), 0, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, 0, IntPtr.Zero))
            {
                StorageDeviceNumber number;
                int returned;
                return !volume.IsInvalid && DeviceIoControl(volume, IoctlStorageGetDeviceNumber, IntPtr.Zero, 0, out number, Marshal.SizeOf(typeof(StorageDeviceNumber)), out returned, IntPtr.Zero)
                    ? number.DeviceNumber : (uint?)null;
            }
        }

        public void UnmountVirtualDisk(string path)
        {
            IntPtr handle;
            lock (virtualDisks)
            {
                if (!virtualDisks.TryGetValue(path, out handle))
                {
                    return;
                }
                virtualDisks.Remove(path);
            }
            environment.Win32.CloseHandle(handle);
        }

        #endregion
    }
}
