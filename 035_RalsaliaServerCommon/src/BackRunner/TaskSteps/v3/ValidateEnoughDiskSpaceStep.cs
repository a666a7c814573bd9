using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3
{
    /// <summary>
    /// Checks that the target volume has room, by the free space last recorded for it, for the data the task is about to put on it; when
    /// it has not, the lack is reported and the step fails.
    /// </summary>
    public class ValidateEnoughDiskSpaceStep : EnvironmentTaskStepBase<IValidateEnoughDiskSpaceEnvironment>
    {
        public ValidateEnoughDiskSpaceStep(IValidateEnoughDiskSpaceEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            Volume target = Environment.TargetVolume;
            long freeSpace = target.FreeSpace;
            if (freeSpace < Environment.Size)
            {
                ServerCommonEnvironment.EventLogger.ReportAndLogEvent(Environment.ContainerId, Environment.PvdId, null, null,
                    EventSeverity.Critical, ServerEventMajorCode.NOT_ENOUGH_SERVER_DISK_SPACE, ServerEventMinorCode.NOT_ENOUGH_DISK_SPACE_ON_TARGET,
                    target.Path, Environment.Size.ToString(), freeSpace.ToString());
                throw new TaskStepHandleableError(string.Format("Volume {0} has {1} bytes free, {2} are needed", target.Path, freeSpace, Environment.Size));
            }
            return Success();
        }
    }
}
