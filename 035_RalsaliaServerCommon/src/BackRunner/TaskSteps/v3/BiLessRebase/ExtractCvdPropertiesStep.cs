using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.BiLessRebase;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3.BiLessRebase
{
    /// <summary>
    /// Keeps the CVD's policy and volume, for the reference CVD the task makes beside it.
    /// </summary>
    public class ExtractCvdPropertiesStep : EnvironmentTaskStepBase<IExtractCvdPropertiesStepEnvironment>
    {
        public ExtractCvdPropertiesStep(IExtractCvdPropertiesStepEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            Pvd cvd = ServerCommonEnvironment.Storage.RunQuery(s => ServerCommonEnvironment.CommonStorageOperations.GetCvd(s, Environment.CvdId));
            if (cvd == null || cvd.Volume == null)
            {
                throw new TaskStepHandleableError(string.Format("Cvd {0} and/or its volume do not exist anymore.", Environment.CvdId));
            }
            Environment.PolicyIdentifier = cvd.PolicyIdentifier;
            Environment.VolumeId = cvd.Volume.Id;
            return Success();
        }
    }
}
