using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Time;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem;

namespace Ralsalia.Management.Server
{
    /// <summary>
    /// Each period ("diskSpaceReporterCheckPeriod", ten minutes by default) reports every volume
    /// whose free space is past the warning or critical threshold of the disk space manager.
    /// </summary>
    public class DiskSpaceReporter : SafeRecursiveTask
    {
        private readonly IServerCommonEnvironment environment;

        public DiskSpaceReporter(IServerCommonEnvironment environment)
            : base(environment.Scheduler, ConfigParameter.DiskSpaceReporterCheckPeriod, 600000L)
        {
            this.environment = environment;
            timer = Scheduler.Schedule(Run, "DiskSpaceReporter");
        }

        private void Run(ITimer t)
        {
            foreach (Volume volume in environment.Storage.RunQuery(session => environment.ManagementStorageOperations.GetVolumes(session)))
            {
                DiskSpaceState state = environment.DiskSpaceManager.GetCurrentDiskSpaceState(volume);
                if (state == DiskSpaceState.ExceedDiskSpaceCriticalThreshold)
                {
                    environment.EventLogger.ReportAndLogEvent(EventSeverity.Critical, ServerEventMajorCode.NOT_ENOUGH_SERVER_DISK_SPACE,
                                                              ServerEventMinorCode.VOLUME_DISK_SPACE, volume.Name);
                }
                else if (state == DiskSpaceState.ExceedDiskSpaceWarningThreshold)
                {
                    environment.EventLogger.ReportAndLogEvent(EventSeverity.Warning, ServerEventMajorCode.LOW_SERVER_DISK_SPACE,
                                                              ServerEventMinorCode.VOLUME_DISK_SPACE, volume.Name);
                }
            }
        }
    }
}
