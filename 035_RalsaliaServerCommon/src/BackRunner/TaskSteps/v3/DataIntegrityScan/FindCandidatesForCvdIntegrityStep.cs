using Ralsalia.Server.Common.BackRunner.TaskEnvironments.DataIntegrity;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3.DataIntegrityScan
{
    /// <summary>
    /// Picks the CVDs marked for a full integrity check, within the configured limits.
    /// </summary>
    public class FindCandidatesForCvdIntegrityStep : EnvironmentTaskStepBase<IFindCandidatesForCvdIntegrityStepEnvironment>
    {
        public FindCandidatesForCvdIntegrityStep(IFindCandidatesForCvdIntegrityStepEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            Environment.CvdIds = ServerCommonEnvironment.Storage.RunQuery(s =>
                ServerCommonEnvironment.CommonStorageOperations.FindPendingIntegrityCheckCvdsForScan(s,
                    Environment.ConfigTotalCvdIntegrityTasksLimit, Environment.ConfigTotalCvdIntegrityTasksPerVolumeLimit));
            return Success();
        }
    }
}
