using System.Linq;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.MoveCvd;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3.MoveCvd
{
    /// <summary>
    /// Finds the base images and layers the CVD's files rest on that the target volume lacks,
    /// keeps them as the images to wait for, and has them cloned there.
    /// </summary>
    public class CreateBisToCloneStep : EnvironmentTaskStepBase<ICreateBisToCloneStepEnvironment>
    {
        public CreateBisToCloneStep(ICreateBisToCloneStepEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            Volume sourceVolume = ServerCommonEnvironment.Storage.RunQuery(s => ServerCommonEnvironment.CommonStorageOperations.GetVolume(s, Environment.CvdId));
            if (sourceVolume == null)
            {
                throw new TaskStepHandleableError(string.Format("Cvd {0} and/or its volume do not exist anymore.", Environment.CvdId));
            }
            var onTarget = ServerCommonEnvironment.GetBisOnVolumeFileSystem(Environment.VolumeMounter, Environment.TargetVolume);
            ImageIdentifier[] missing = ServerCommonEnvironment.GetCvdBaseImages(sourceVolume, Environment.CvdId, Environment.VolumeMounter)
                .Where(bi => !onTarget.Contains(bi)).ToArray();
            Environment.BisToClone = missing;
            if (missing.Length > 0)
            {
                Environment.BaseImagesStore.CloneBiIfNeeded(missing.ToList(), Environment.TargetVolume);
            }
            return Success();
        }
    }
}
