// Written for the build: the common environment's file system error handler, which no file of the
// first commit declares (its FileSystemErrorHandler and Sis2FileSystemErrorHandler hand it out).
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.FileSystem
{
    /// <summary>
    /// A mounted volume whose storage cannot be reached is marked malfunctioned in the volume table,
    /// with the server's event, so that its store is no longer mounted. When an operation on it
    /// succeeds again and its store recovers from the error (its SIS transaction log is written
    /// again), the volume is mounted again. Running out of disk space is left to the disk space
    /// manager.
    /// </summary>
    public class VolumeFileSystemErrorHandler : EmptyFileSystemErrorHandler
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(VolumeFileSystemErrorHandler));

        private readonly IServerCommonEnvironment environment;
        private readonly HashSet<int> malfunctioned = new HashSet<int>();
        private IVolumeMounter volumeMounter;

        public VolumeFileSystemErrorHandler(IServerCommonEnvironment environment)
        {
            this.environment = environment;
        }

        public override void SetVolumeMounter(IVolumeMounter mounter)
        {
            volumeMounter = mounter;
        }

        public override void OnRemoteStorageNotAvailable(Volume volume)
        {
            bool marked = environment.Storage.RunUpdate(s =>
            {
                Volume stored = environment.CommonStorageOperations.GetVolume(s, volume.Id);
                if (stored == null || stored.State != VolumeState.Mounted)
                {
                    return false;
                }
                stored.State = VolumeState.Malfunctioned;
                return true;
            });
            if (!marked)
            {
                return;
            }
            lock (malfunctioned)
            {
                malfunctioned.Add(volume.Id);
            }
            logger.ErrorFormat("The storage of volume {0} is not available, the volume is marked as malfunctioned", volume);
            environment.EventLogger.ReportAndLogEvent(EventSeverity.Critical, ServerEventMajorCode.VOLUME_MARKED_AS_MALFUNCTIONED,
                                                      ServerEventMinorCode.VOLUME_IS_MALFUNCTIONED, volume.Name, volume.Path);
        }

        public override void ResetState(Volume volume)
        {
            lock (malfunctioned)
            {
                if (!malfunctioned.Contains(volume.Id)
                    || !((IDedupFileSystem)volumeMounter.MountDedupFileSystemOverrideOffline(volume)).TryRecoverAfterError())
                {
                    return;
                }
                malfunctioned.Remove(volume.Id);
            }
            environment.Storage.RunUpdate(s =>
            {
                Volume stored = environment.CommonStorageOperations.GetVolume(s, volume.Id);
                if (stored != null && stored.State == VolumeState.Malfunctioned)
                {
                    stored.State = VolumeState.Mounted;
                }
            });
            logger.InfoFormat("The storage of volume {0} is available again, the volume is mounted", volume);
        }
    }
}
