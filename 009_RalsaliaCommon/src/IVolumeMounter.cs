/*
 * Mounts volumes as file systems or dedup indexes in several variants: dedup or NonSis, raw, over
 * a manifest or over cached manifests, and override variants for removing or offline volumes. It
 * also unmounts volumes by a list of ids, verifies volume GUIDs, mounts virtual disks, and updates
 * persistent caches with signatures. SyncSis comes from IVolumeSynchronizer.
 */
using System.Collections.Generic;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Common
{
    public interface IVolumeMounter : IVolumeSynchronizer
    {
        IFileSystem MountDedupFileSystem(Volume volume);
        IFileSystem MountDedupFileSystem(Volume volume, bool existsFallThrough);
        IFileSystem MountDedupFileSystem(Volume volume, IManifest manifest);
        IFileSystem MountNonSisFileSystem(Volume volume);

        IFileSystem MountRawFileSystem(Volume volume);

        IDedupIndex MountDedupIndex(Volume volume);
        IDedupIndex MountDedupIndex(Volume volume, bool existsFallThrough);
        IDedupIndex MountDedupIndexOverrideRemoving(Volume volume);
        IDedupIndex MountDedupIndex(FileSystemId id);

        void UnmountVolumes(IList<int> ids);

        IFileSystem MountDedupFileSystemOnCachedManifests(Volume volume, PvdId cvdId);

        IFileSystem MountDedupFileSystemOverrideRemoving(Volume volume);

        IFileSystem MountDedupFileSystemOverrideOffline(Volume volume);

        IFileSystem MountNonSisFileSystemOverrideOffline(Volume volume);

        IFileSystem MountDedupFileSystemNoDelayedRefCount(Volume volume);

        void VerifyGuids(Volume volume);

        /// <summary>
        /// The volume of a virtual disk file, attached read-only, as a file system; the disk stays
        /// attached until UnmountVirtualDisk is called with the same path.
        /// </summary>
        IFileSystem MountVirtualDisk(string path);

        void UnmountVirtualDisk(string path);

        /// <summary>
        /// Each dictionary maps an integer id to that id's signatures, and data and meta signatures
        /// are passed as two separate dictionaries.
        /// </summary>
        void UpdatePersistentCaches(IDictionary<int, IEnumerable<Signatures.Signature>> dataSignatures, IDictionary<int, IEnumerable<Signatures.Signature>> metaSignatures);
    }
}
