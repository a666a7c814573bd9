using Ralsalia.Server.Common.BackRunner.TaskEnvironments;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3
{
    /// <summary>
    /// Puts the CVD's devices back in the modes kept when they were suspended.
    /// </summary>
    public class RestoreContainersModeStep : EnvironmentTaskStepBase<IStatefulDeviceOperationsEnvironment>
    {
        public RestoreContainersModeStep(IStatefulDeviceOperationsEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            Environment.DeviceOperations.RestoreDevicesMode(Environment.OriginalContainersState);
            Environment.OriginalContainersState = new DeviceState[0];
            return Success();
        }
    }
}
