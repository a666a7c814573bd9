using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
using Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments;
using Ralsalia.Server.Common.BackRunner.TaskSteps;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Reports;

namespace Ralsalia.Server.Common.BackRunner.Tasks.v3
{
    /// <summary>
    /// Runs one report to its file among the service files, then marks the report done; a failed
    /// run marks it failed. The report has no task of its own, so the task shows no progress.
    /// </summary>
    [SerializableWorkTask(WorkTasks.RunReportTask)]
    public class RunReportWorkTask : StateTableWorkTask<RunReportEnvironment>
    {
        private static readonly IDictionary<TaskState, StateAndProgress> taskFsm = new Dictionary<TaskState, StateAndProgress>
        {
            { TaskState.Starting, new InvisibleState { NextState = TaskState.RunReport } },
            { TaskState.RunReport, new InvisibleState { NextState = TaskState.UpdateDbObjects } },
            { TaskState.UpdateDbObjects, new InvisibleState { NextState = TaskState.Completed } },
            { TaskState.AbortCurrentAction, new InvisibleState { NextState = TaskState.Failed } },
            { TaskState.Completed, new InvisibleState { NextState = TaskState.Completed } },
            { TaskState.Canceled, new InvisibleState { NextState = TaskState.Canceled } },
            { TaskState.Failed, new InvisibleState { NextState = TaskState.Failed } }
        };

        public static string CreateTaskString(ReportId reportId, IRunReportParams reportParams)
        {
            return new RunReportSerializableState { state = TaskState.Starting, executionPath = MoveStateCode.MoveDefaultPath, reportId = reportId, reportParams = reportParams }.Serialize();
        }

        public RunReportWorkTask(IServerCommonEnvironment serverCommonEnvironment, ReportId reportId, IRunReportParams reportParams)
            : this(new TaskEnvironment(null, serverCommonEnvironment), CreateTaskString(reportId, reportParams))
        {
        }

        public RunReportWorkTask(ITaskEnvironment env, string data)
            : base(env, data, taskFsm)
        {
        }

        protected override RunReportEnvironment CreateEnvironment(ITaskEnvironment env, ExecutionCallback onComplete)
        {
            return new RunReportEnvironment(env.ServerCommonEnvironment, env.ReporterProvider, onComplete);
        }

        protected override TaskState FailureState
        {
            get { return State == TaskState.Failed ? TaskState.Failed : TaskState.AbortCurrentAction; }
        }

        protected override ITaskStep GetStateStep()
        {
            return State == TaskState.RunReport ? stepFactory.CreateRunReport(taskEnvironment) : base.GetStateStep();
        }
    }
}
