using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.BiLessRebase;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3.BiLessRebase
{
    /// <summary>
    /// Asks the CVD's device for a full upload, by the CVD's ForceUpload action.
    /// </summary>
    public class PrepareCvdForUploadStep : EnvironmentTaskStepBase<IPrepareCvdForUploadStepEnvironment>
    {
        public PrepareCvdForUploadStep(IPrepareCvdForUploadStepEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            ServerCommonEnvironment.Storage.RunUpdate(s =>
            {
                Pvd cvd = ServerCommonEnvironment.CommonStorageOperations.GetCvd(s, Environment.CvdId);
                if (cvd == null)
                {
                    throw new TaskStepHandleableError(string.Format("Cvd {0} does not exist anymore.", Environment.CvdId));
                }
                ServerCommonEnvironment.CommonStorageOperations.SetActionFlags(cvd, ActionFlags.ForceUpload);
            });
            return Success();
        }
    }
}
