using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.RunReport;
using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Reports;

namespace Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments
{
    /// <summary>
    /// Environment of running a report: the reporter of its kind writes the report file, then the
    /// report's record is marked done, or failed when the run failed.
    /// </summary>
    public class RunReportEnvironment : StateTableTaskEnvironment, IRunReportEnvironment
    {
        private RunReportSerializableState taskState;

        public RunReportEnvironment(IServerCommonEnvironment serverCommonEnvironment, IReporterProvider reporterProvider, ExecutionCallback onComplete)
            : base(serverCommonEnvironment, onComplete)
        {
            ReporterProvider = reporterProvider;
        }

        protected override TaskSerializableState SavedState
        {
            get { return taskState; }
        }

        public override void Deserialize(string data)
        {
            taskState = RunReportSerializableState.Deserialize(data);
        }

        public IRunReportParams RunReportParams
        {
            get { return taskState.reportParams; }
        }

        public ReportId ReportId
        {
            get { return taskState.reportId; }
        }

        public IVolumeMounter VolumeMounter
        {
            get { return ServerCommonEnvironment.VolumeMounter; }
        }

        public IReporterProvider ReporterProvider { get; private set; }

        public string ReportTypeString
        {
            get { return taskState.reportParams.ReportType.ToString(); }
        }

        protected override TaskExecutionResult RunCustomAction(TaskState state)
        {
            switch (state)
            {
                case TaskState.UpdateDbObjects:
                    SetReportStatus(ReportStatus.Done);
                    break;
                case TaskState.AbortCurrentAction:
                    SetReportStatus(ReportStatus.Failed);
                    break;
                default:
                    return base.RunCustomAction(state);
            }
            return ServerCommonEnvironment.InProgress;
        }

        private void SetReportStatus(ReportStatus status)
        {
            ServerCommonEnvironment.Storage.RunUpdate(s => ServerCommonEnvironment.CommonStorageOperations.UpdateReportStatus(s, ReportId, status));
        }
    }
}
