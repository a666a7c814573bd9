using Ralsalia.Server.Common.BackRunner.TaskEnvironments;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3
{
    /// <summary>
    /// Waits, yielding, until the capture from the virtual disk has ended.
    /// </summary>
    public class WaitForMountAndCaptureVitualDiskStep : EnvironmentTaskStepBase<ICaptureVirtualDiskAppLayerWorkTaskEnvironment>
    {
        public WaitForMountAndCaptureVitualDiskStep(ICaptureVirtualDiskAppLayerWorkTaskEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            return Environment.IsCaptureCompleted() ? Success() : Yield();
        }
    }
}
