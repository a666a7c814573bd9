using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
using Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments;
using Ralsalia.Server.Common.BackRunner.TaskSteps;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.BackRunner.Tasks.v3
{
    /// <summary>
    /// Collects the sysreports of devices, waiting until each has uploaded its report and
    /// sending the reports to the destination, or has a server collect its own.
    /// </summary>
    [SerializableWorkTask(WorkTasks.CollectSysReportTask)]
    public class CollectSysReportWorkTask : StateTableWorkTask<CollectSysReportEnvironment>
    {
        private static readonly IDictionary<TaskState, StateAndProgress> taskFsm = new Dictionary<TaskState, StateAndProgress>
        {
            { TaskState.Starting, new StateAndProgress { NextState = TaskState.NotifyDevices, ProgressString = ManagementStrings.Starting(), EndProgress = 0, IsDbVisible = true } },
            { TaskState.NotifyDevices, new StateAndProgress { NextState = TaskState.WaitForConditionSatisfaction, ProgressString = ManagementStrings.NotifyingDevices(), EndProgress = 10, IsDbVisible = true } },
            { TaskState.WaitForConditionSatisfaction, new StateAndProgress { NextState = TaskState.CleanDestination, ProgressString = ManagementStrings.WaitForSysReportUpload(), EndProgress = 90, IsDbVisible = true } },
            { TaskState.CleanDestination, new InvisibleState { NextState = TaskState.Completed } },
            { TaskState.NotifyServer, new StateAndProgress { NextState = TaskState.Completed, ProgressString = ManagementStrings.NotifyingServer(), EndProgress = 50, IsDbVisible = true } },
            { TaskState.Completed, new StateAndProgress { NextState = TaskState.Completed, ProgressString = ManagementStrings.Done(), EndProgress = 100, IsDbVisible = true } },
            { TaskState.Canceled, new StateAndProgress { NextState = TaskState.Canceled, ProgressString = ManagementStrings.Canceled(), EndProgress = 100, IsDbVisible = true } },
            { TaskState.Failed, new StateAndProgress { NextState = TaskState.Failed, ProgressString = ManagementStrings.Failed(), EndProgress = 100, IsDbVisible = true } }
        };

        /// <summary>
        /// Devices' reports start from Starting; a server's report goes to the server at once.
        /// </summary>
        public CollectSysReportWorkTask(IServerCommonEnvironment serverCommonEnvironment, TaskId taskId, IList<ContainerId> containerIds, int? serverId,
            SysreportCollectionInfo info)
            : this(new TaskEnvironment(null, serverCommonEnvironment), CreateTaskString(taskId, containerIds, serverId, info))
        {
            TaskID = taskId;
        }

        private static string CreateTaskString(TaskId taskId, IList<ContainerId> containerIds, int? serverId, SysreportCollectionInfo info)
        {
            IDictionary<string, string> values = CollectSysReportEnvironment.Values(info);
            values[CollectSysReportEnvironment.KeyContainerIds] = SimpleSerializer.ToString(containerIds ?? new List<ContainerId>());
            values[CollectSysReportEnvironment.KeyServerId] = serverId.HasValue ? serverId.Value.ToString() : null;
            return KeyedSerializableState.Create(taskId, serverId.HasValue ? TaskState.NotifyServer : TaskState.Starting, values);
        }

        public CollectSysReportWorkTask(ITaskEnvironment env, string data)
            : base(env, data, taskFsm)
        {
        }

        protected override CollectSysReportEnvironment CreateEnvironment(ITaskEnvironment env, ExecutionCallback onComplete)
        {
            return new CollectSysReportEnvironment(env.ServerCommonEnvironment, onComplete);
        }

        protected override ITaskStep GetStateStep()
        {
            return State == TaskState.WaitForConditionSatisfaction ? stepFactory.CreateWaitForConditionBecomeTrueStep(taskEnvironment) : base.GetStateStep();
        }
    }
}
