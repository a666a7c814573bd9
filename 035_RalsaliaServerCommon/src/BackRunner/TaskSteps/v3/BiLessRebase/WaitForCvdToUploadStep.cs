using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3.BiLessRebase
{
    /// <summary>
    /// Waits, yielding, until the CVD's device has uploaded: the server takes the ForceUpload
    /// action off the CVD when the upload is committed. A CVD gone meanwhile fails the task.
    /// </summary>
    public class WaitForCvdToUploadStep : EnvironmentTaskStepBase<IWaitForCvdToUploadStepEnvironment>
    {
        public WaitForCvdToUploadStep(IWaitForCvdToUploadStepEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            Pvd cvd = ServerCommonEnvironment.Storage.RunQuery(s =>
                ServerCommonEnvironment.CommonStorageOperations.GetCvd(s, Environment.CvdId, Environment.IsCvdObsolete));
            if (cvd == null)
            {
                Environment.ReportCvdNotFoundFailure(Environment.CvdId);
                throw new TaskStepHandleableError(string.Format("Cvd {0} does not exist anymore.", Environment.CvdId));
            }
            return ActionFlagsUtility.IsForceUploadSet(cvd.ActionFlags) ? Yield() : Success();
        }
    }
}
