using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3
{
    /// <summary>
    /// Waits, yielding, while the CVD's device records a layer (its LayerRecord action is set);
    /// then hands on the layer the recording produced, the CVD's pending base image.
    /// </summary>
    public class WaitForLayerRecordingCompletionStep : EnvironmentTaskStepBase<IWaitForLayerRecordingCompletionEnvironment>
    {
        public WaitForLayerRecordingCompletionStep(IWaitForLayerRecordingCompletionEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            Pvd cvd = ServerCommonEnvironment.Storage.RunQuery(s => ServerCommonEnvironment.CommonStorageOperations.GetCvd(s, Environment.CvdId));
            if (cvd == null)
            {
                throw new TaskStepHandleableError(string.Format("Cvd {0} does not exist anymore.", Environment.CvdId));
            }
            if ((cvd.ActionFlags & ActionFlags.LayerRecord) == ActionFlags.LayerRecord)
            {
                return Yield();
            }
            Environment.BiIdentifier = cvd.PendingBaseImage == null ? null : cvd.PendingBaseImage.GetImageIdentifier();
            return Success();
        }
    }
}
