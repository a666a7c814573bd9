using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Events;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Time;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Volumes;

namespace Ralsalia.Management.Server
{
    /// <summary>
    /// Each period ("periodicVolumeCompatibilityCheckPeriod", a day by default), when
    /// "volumeCompatibilityCheckEnabled" is set, runs the basic compatibility tests on every
    /// volume's path and reports a volume that fails them.
    /// </summary>
    public class PeriodicVolumeCompatibilityCheck : SafeRecursiveTask
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(PeriodicVolumeCompatibilityCheck));
        private readonly IServerCommonEnvironment environment;

        public PeriodicVolumeCompatibilityCheck(IServerCommonEnvironment environment)
            : base(environment.Scheduler, ConfigParameter.PeriodicVolumeCompatibilityCheckPeriod, 86400000L)
        {
            this.environment = environment;
            timer = Scheduler.Schedule(Run, "PeriodicVolumeCompatibilityCheck");
        }

        private void Run(ITimer t)
        {
            if (!ConfigEnvironment.GetConfigBool(ConfigParameter.VolumeCompatibilityCheckEnabled, true))
            {
                return;
            }
            foreach (Volume volume in environment.Storage.RunQuery(session => environment.ManagementStorageOperations.GetVolumes(session)))
            {
                var compatibility = new VolumeCompatibility(environment.ServerId, volume.Path, environment.GlobalFileSystem, true);
                if (!compatibility.Pass())
                {
                    logger.WarnFormat("Volume {0} failed the compatibility check: {1}", volume.Name, compatibility.Details());
                    environment.EventLogger.ReportAndLogEvent(EventSeverity.Warning, ServerEventMajorCode.SERVER_GENERAL_ERROR,
                                                              ServerEventMinorCode.NONE, volume.Name, compatibility.ErrorString());
                }
            }
        }
    }
}
