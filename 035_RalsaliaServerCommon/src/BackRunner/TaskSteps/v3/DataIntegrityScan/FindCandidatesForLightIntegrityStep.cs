using Ralsalia.Server.Common.BackRunner.TaskEnvironments.DataIntegrity;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3.DataIntegrityScan
{
    /// <summary>
    /// Picks the CVDs marked for a light integrity scan, within the configured limits.
    /// </summary>
    public class FindCandidatesForLightIntegrityStep : EnvironmentTaskStepBase<IFindCandidatesForLightIntegrityStepEnvironment>
    {
        public FindCandidatesForLightIntegrityStep(IFindCandidatesForLightIntegrityStepEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            Environment.CvdIds = ServerCommonEnvironment.Storage.RunQuery(s =>
                ServerCommonEnvironment.CommonStorageOperations.FindPendingLightIntegrityCheckCvdsForScan(s,
                    Environment.ConfigTotalLightIntegrityTasksLimit, Environment.ConfigTotalLightIntegrityTasksPerVolumeLimit));
            return Success();
        }
    }
}
