using System;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.RevertToSnapshot;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3.RevertToSnapshot
{
    /// <summary>
    /// Keeps the CVD's version and last upload time from before the revert, so its current
    /// image can be kept as a snapshot of its own.
    /// </summary>
    public class PushCvdPropertiesStep : EnvironmentTaskStepBase<IPushCvdPropertiesEnvironment>
    {
        public PushCvdPropertiesStep(IPushCvdPropertiesEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            Pvd cvd = ServerCommonEnvironment.Storage.RunQuery(s => ServerCommonEnvironment.CommonStorageOperations.GetCvd(s, Environment.CvdId));
            if (cvd == null)
            {
                throw new TaskStepHandleableError(string.Format("Cvd {0} does not exist anymore.", Environment.CvdId));
            }
            Environment.PreRevertCvdVersion = cvd.MachineVersion;
            Environment.PreRevertCvdUploadTime = cvd.LastUploadTime ?? DateTime.UtcNow;
            return Success();
        }
    }
}
