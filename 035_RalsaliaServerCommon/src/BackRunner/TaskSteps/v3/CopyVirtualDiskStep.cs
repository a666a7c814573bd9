using Ralsalia.Server.Common.BackRunner.TaskEnvironments;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3
{
    /// <summary>
    /// Copies the virtual disk to the volume in parts, yielding between them.
    /// </summary>
    public class CopyVirtualDiskStep : EnvironmentTaskStepBase<ICaptureVirtualDiskAppLayerWorkTaskEnvironment>
    {
        public CopyVirtualDiskStep(ICaptureVirtualDiskAppLayerWorkTaskEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            return Environment.CopyVirtualDisk() ? Success() : Yield();
        }
    }
}
