using Ralsalia.Server.Common.BackRunner.TaskEnvironments;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3
{
    /// <summary>
    /// Waits, yielding, until none of the CVD's devices is connected.
    /// </summary>
    public class WaitForContainersDisconnectedStep : EnvironmentTaskStepBase<ICommonDeviceOperationsEnvironment>
    {
        public WaitForContainersDisconnectedStep(ICommonDeviceOperationsEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            return Environment.DeviceOperations.AreCvdDevicesDisconnected(Environment.CvdId) ? Success() : Yield();
        }
    }
}
