using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.RevertToSnapshot;
using Ralsalia.Server.Common.FileSystem.Flattening;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3.RevertToSnapshot
{
    /// <summary>
    /// Records, with the image being put together, the base image and app layers of the snapshot
    /// it comes from.
    /// </summary>
    public class SetLayersInfoStep : EnvironmentTaskStepBase<IFlatteningEnvironment>
    {
        public SetLayersInfoStep(IFlatteningEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            ExtendedArchiveInfo archive = Environment.ArchiveInfo;
            Environment.FlatteningFileSystem.SetLayersInfo(new LayersInfo
            {
                CoreLayer = archive.BaseImage,
                AppLayers = archive.Layers ?? new ImageIdentifier[0]
            });
            return Success();
        }
    }
}
