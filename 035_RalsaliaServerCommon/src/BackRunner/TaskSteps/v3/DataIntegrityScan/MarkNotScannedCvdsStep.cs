using System;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.DataIntegrity;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3.DataIntegrityScan
{
    /// <summary>
    /// Marks for a light integrity scan the CVDs not scanned for longer than the threshold,
    /// leaving out those whose last try is more recent than the rescan interval.
    /// </summary>
    public class MarkNotScannedCvdsStep : EnvironmentTaskStepBase<IMarkNotScannedCvdsStepEnvironment>
    {
        public MarkNotScannedCvdsStep(IMarkNotScannedCvdsStepEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            var operations = ServerCommonEnvironment.CommonStorageOperations;
            Environment.CvdIds = ServerCommonEnvironment.Storage.RunUpdate(s =>
            {
                var cvdIds = operations.FindNextCvdCandidateForCvdIntegrityLightScan(s, DateTime.UtcNow,
                    Environment.CvdNotScannedAgeThreshold, Environment.CvdFailedToScanRescanInterval);
                foreach (var cvdId in cvdIds)
                {
                    operations.MarkCvdNeedLightIntegrityCheck(s, cvdId, true);
                }
                return cvdIds;
            });
            return Success();
        }
    }
}
