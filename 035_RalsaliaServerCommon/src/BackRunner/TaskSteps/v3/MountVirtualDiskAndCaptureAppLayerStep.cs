using Ralsalia.Server.Common.BackRunner.TaskEnvironments;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3
{
    /// <summary>
    /// Mounts the copied virtual disk and starts capturing the app layer from it.
    /// </summary>
    public class MountVirtualDiskAndCaptureAppLayerStep : EnvironmentTaskStepBase<ICaptureVirtualDiskAppLayerWorkTaskEnvironment>
    {
        public MountVirtualDiskAndCaptureAppLayerStep(ICaptureVirtualDiskAppLayerWorkTaskEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            Environment.MountVirtualDiskAndCaptureAppLayer();
            return Success();
        }
    }
}
