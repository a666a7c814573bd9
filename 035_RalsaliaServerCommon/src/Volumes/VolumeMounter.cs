using System;
using System.Collections.Generic;
using System.IO;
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
    /// access always is.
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
    }
}
