using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.DataIntegrity;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3.DataIntegrityScan
{
    /// <summary>
    /// Runs a check-only CVD integrity report for each picked CVD and takes its mark off, so the
    /// next pass does not run it again. A CVD gone meanwhile is skipped.
    /// </summary>
    public class ScheduleCvdIntegrityStep : EnvironmentTaskStepBase<IScheduleCvdIntegrityStepEnvironment>
    {
        public ScheduleCvdIntegrityStep(IScheduleCvdIntegrityStepEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            var reportsStore = Environment.ReportsStore;
            string userName = Environment.ReportsUsername;
            foreach (PvdId cvdId in Environment.CvdIds)
            {
                Pvd cvd = ServerCommonEnvironment.Storage.RunQuery(s => ServerCommonEnvironment.CommonStorageOperations.GetCvd(s, cvdId));
                if (cvd != null)
                {
                    reportsStore.GenerateCvdIntegrityReport(Environment.GenerateReportName(cvd.Name, userName), cvdId,
                        CvdIntegrityMode.CheckOnly, userName, false);
                }
                ServerCommonEnvironment.Storage.RunUpdate(s => ServerCommonEnvironment.CommonStorageOperations.MarkCvdNeedIntegrityCheck(s, cvdId, false));
            }
            Environment.CvdIds = new List<PvdId>();
            return Success();
        }
    }
}
