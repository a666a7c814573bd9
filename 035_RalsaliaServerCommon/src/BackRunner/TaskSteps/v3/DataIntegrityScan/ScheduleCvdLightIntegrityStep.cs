using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.DataIntegrity;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3.DataIntegrityScan
{
    /// <summary>
    /// Queues a light integrity scan task for each picked CVD and takes its mark off, so the
    /// next pass does not queue it again.
    /// </summary>
    public class ScheduleCvdLightIntegrityStep : EnvironmentTaskStepBase<IScheduleLightIntegrityScanStepEnvironment>
    {
        public ScheduleCvdLightIntegrityStep(IScheduleLightIntegrityScanStepEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            var taskCreator = Environment.TaskCreator;
            foreach (PvdId cvdId in Environment.CvdIds)
            {
                taskCreator.CreateLightIntegrityScanTask(cvdId);
                ServerCommonEnvironment.Storage.RunUpdate(s => ServerCommonEnvironment.CommonStorageOperations.MarkCvdNeedLightIntegrityCheck(s, cvdId, false));
            }
            Environment.CvdIds = new List<PvdId>();
            return Success();
        }
    }
}
