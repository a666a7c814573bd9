using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.BiLessRebase;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3.BiLessRebase
{
    /// <summary>
    /// Adds the base image the CVD's files become: a new image family, named after the CVD, at
    /// the first version, kept under the family's version folder.
    /// </summary>
    public class CreateBaseImageStep : EnvironmentTaskStepBase<ICreateBaseImageStepEnvironment>
    {
        public CreateBaseImageStep(ICreateBaseImageStepEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            Environment.BiIdentifier = ServerCommonEnvironment.Storage.RunUpdate(s =>
            {
                Pvd cvd = ServerCommonEnvironment.CommonStorageOperations.GetCvd(s, Environment.CvdId, Environment.IsCvdObsolete);
                if (cvd == null)
                {
                    throw new TaskStepHandleableError(string.Format("Cvd {0} does not exist anymore.", Environment.CvdId));
                }
                var baseImage = new BaseImage(ImageVersion.DefaultVersion, null, cvd.Name, 0, null, false, LayerType.Base)
                {
                    CaptureDate = Environment.TimeService.UtcNow,
                    MachineName = cvd.Name,
                    FileCount = cvd.PvdFileCount,
                    ByteCount = cvd.PvdByteCount
                };
                Environment.ManagementStorageOperations.AddBaseImage(s, baseImage, null);
                baseImage.BIID = baseImage.ID;
                var identifier = baseImage.GetImageIdentifier();
                baseImage.Path = StaticUtils.ConstructBiVersionPath(identifier);
                return identifier;
            });
            return Success();
        }
    }
}
