using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.MessageQueue;
using Ralsalia.Server.Common.Volumes;

namespace Ralsalia.Server.Common.Stores
{
    /// <summary>
    /// The volumes of the database's volume table. The active ones are those mounted and accepting
    /// new desktops; new desktops go where the most free space is left, each taking the predicted
    /// average desktop size ("predictedAverageCvdSize", in MB). A volume unmounted or removed here
    /// is also unmounted by every server, which are told through the message queue.
    /// </summary>
    public class VolumeStore : IVolumeStore
    {
        private const long DefaultPredictedAverageCvdSizeMb = 10240;

        private readonly IServerCommonEnvironment environment;

        public VolumeStore(IServerCommonEnvironment environment)
        {
            this.environment = environment;
        }

        private IList<Volume> GetActiveVolumes()
        {
            return environment.Storage.RunQuery(s => environment.CommonStorageOperations.GetMountedVolumeList(s, false, false))
                              .Where(v => v.State == VolumeState.Mounted)
                              .ToList();
        }

        public Volume GetAnotherActiveVolumeWithMaxFreeSpace(int volumeId)
        {
            return GetActiveVolumes().Where(v => v.Id != volumeId).OrderByDescending(v => v.FreeSpace).FirstOrDefault();
        }

        /// <summary>
        /// Only a volume that holds no desktop is removed.
        /// </summary>
        public void RemoveVolumes(IVolumeMounter volumeMounter, IList<int> volumesIds)
        {
            environment.Storage.RunQueries(s =>
            {
                foreach (int id in volumesIds)
                {
                    Volume volume = environment.CommonStorageOperations.GetVolume(s, id);
                    if (volume == null)
                    {
                        throw new StorageException(ServerEventMajorCode.REMOVE_VOLUME_FAILED, ServerEventMinorCode.VOLUME_DOESNT_EXIST, id);
                    }
                    if (environment.CommonStorageOperations.GetCvdsResidingOnVolume(s, volume).Count > 0)
                    {
                        throw new StorageException(ServerEventMajorCode.REMOVE_VOLUME_FAILED, ServerEventMinorCode.VOLUME_NOT_EMPTY, volume.Name);
                    }
                }
            });
            Unmount(volumeMounter, volumesIds);
            environment.Storage.RunUpdate(s =>
            {
                foreach (int id in volumesIds)
                {
                    environment.ManagementStorageOperations.RemoveVolume(s, id);
                }
            });
        }

        public void UnmountVolumes(IVolumeMounter volumeMounter, IList<int> volumesIds)
        {
            environment.Storage.RunUpdate(s =>
            {
                foreach (int id in volumesIds)
                {
                    environment.CommonStorageOperations.SetVolumeState(s, id, VolumeState.Unmounted);
                }
            });
            Unmount(volumeMounter, volumesIds);
        }

        private void Unmount(IVolumeMounter volumeMounter, IList<int> volumesIds)
        {
            volumeMounter.UnmountVolumes(volumesIds);
            IMessageEnqueuer enqueuer = environment.CreateMessageEnqueuer();
            foreach (int id in volumesIds)
            {
                enqueuer.EnqueueBroadcastMessageToServersOnly(MessageType.UnmountVolumes, id.ToString());
            }
        }

        public void WriteStorageGuidToVolume(IVolumeMounter volumeMounter, Volume volume)
        {
            new GuidProvider(volumeMounter.MountNonSisFileSystem(volume), VolumeMounter.StorageIdFileName).StoredGuid = environment.StorageId;
        }

        /// <summary>
        /// The given volume, which must be active; with no volume given (zero or less) the active
        /// one with the most free space.
        /// </summary>
        public Volume AllocateSingleVolume(int volumeId, ServerEventMajorCode majorCode)
        {
            if (volumeId > 0)
            {
                Volume volume = GetActiveVolumes().FirstOrDefault(v => v.Id == volumeId);
                if (volume == null)
                {
                    throw new StorageException(majorCode, ServerEventMinorCode.VOLUME_NOT_ACCEPTING, volumeId);
                }
                return volume;
            }
            Volume freest = GetAnotherActiveVolumeWithMaxFreeSpace(volumeId);
            if (freest == null)
            {
                throw new StorageException(majorCode, ServerEventMinorCode.NO_VOLUME_AVAILABLE);
            }
            return freest;
        }

        public Dictionary<Volume, int> SpreadOnVolumes(int devicesCount, ServerEventMajorCode majorCode)
        {
            IList<Volume> volumes = GetActiveVolumes();
            if (volumes.Count == 0)
            {
                throw new StorageException(majorCode, ServerEventMinorCode.NO_VOLUME_AVAILABLE);
            }
            long cvdSize = ConfigEnvironment.GetConfigNumericLong(ConfigParameter.PredictedAverageCvdSize, DefaultPredictedAverageCvdSizeMb) * 1024 * 1024;
            Dictionary<Volume, long> freeSpace = volumes.ToDictionary(v => v, v => v.FreeSpace);
            var spread = new Dictionary<Volume, int>();
            for (int i = 0; i < devicesCount; i++)
            {
                Volume target = freeSpace.OrderByDescending(f => f.Value).ThenBy(f => f.Key.Id).First().Key;
                freeSpace[target] -= cvdSize;
                int count;
                spread.TryGetValue(target, out count);
                spread[target] = count + 1;
            }
            return spread;
        }
    }
}
