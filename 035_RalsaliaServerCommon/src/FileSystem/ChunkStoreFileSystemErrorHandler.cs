/*
 * Reports a warning event when a volume runs out of disk space, and ignores every other error
 * event. It overrides only this one handler of EmptyFileSystemErrorHandler. The event names the
 * directory read from the serverCacheDir setting, not the volume passed in.
 */
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.FileSystem
{
    public class ChunkStoreFileSystemErrorHandler : EmptyFileSystemErrorHandler
    {
        private readonly IServerCommonEnvironment serverCommonEnvironment;

        public ChunkStoreFileSystemErrorHandler(IServerCommonEnvironment serverCommonEnvironment)
        {
            this.serverCommonEnvironment = serverCommonEnvironment;
        }

        public override void OnNotEnoughDiskSpace(Volume volume)
        {
            string serverCacheDir;
            unchecked
            {
                serverCacheDir = ConfigEnvironment.GetConfigString("serverCacheDir");
                // The volume argument is not used; the event is raised with a warning severity and
                // the not-enough-disk-space codes.
                serverCommonEnvironment.EventLogger.ReportAndLogEvent(EventSeverity.Warning, ServerEventMajorCode.NOT_ENOUGH_DISK_SPACE_FOR_CACHE,
                                                 ServerEventMinorCode.NOT_ENOUGH_DISK_SPACE, serverCacheDir);
            }
        }
    }
}
