using Ralsalia.Server.Common.BackRunner.TaskEnvironments.BiLessRebase;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3.BiLessRebase
{
    /// <summary>
    /// Creates the temporary reference CVD for the device, with the original CVD's policy and
    /// volume.
    /// </summary>
    public class CreateTempRefCvdStep : EnvironmentTaskStepBase<ICreateTempRefCvdStepEnvironment>
    {
        public CreateTempRefCvdStep(ICreateTempRefCvdStepEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            Environment.CvdId = Environment.CvdStore.TemporaryAssignContainerToNewRefCvd(Environment.ContainerId, Environment.PolicyIdentifier, Environment.VolumeId);
            return Success();
        }
    }
}
