// The common environment's file system error handler (its FileSystemErrorHandler and
// Sis2FileSystemErrorHandler hand it out).
using Ralsalia.Common.Events;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.FileSystem
{
    /// <summary>
    /// A mounted volume whose storage cannot be reached is marked malfunctioned in the volume table,
    /// with the server's event, so that its store is no longer mounted, until the administrator
    /// mounts the volume again. Running out of disk space is left to the disk space manager.
    /// </summary>
    public class VolumeFileSystemErrorHandler : EmptyFileSystemErrorHandler
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(VolumeFileSystemErrorHandler));

        private readonly IServerCommonEnvironment environment;

        public VolumeFileSystemErrorHandler(IServerCommonEnvironment environment)
        {
            this.environment = environment;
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
            logger.ErrorFormat("The storage of volume {0} is not available, the volume is marked as malfunctioned", volume);
            environment.EventLogger.ReportAndLogEvent(EventSeverity.Critical, ServerEventMajorCode.VOLUME_MARKED_AS_MALFUNCTIONED,
                                                      ServerEventMinorCode.VOLUME_IS_MALFUNCTIONED, volume.Name, volume.Path);
        }
    }
}
