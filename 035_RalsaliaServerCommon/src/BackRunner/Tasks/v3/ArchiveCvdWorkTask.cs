using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
using Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments;
using Ralsalia.Server.Common.BackRunner.TaskSteps;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.BackRunner.Tasks.v3
{
    /// <summary>
    /// Archives one CVD: its devices are disconnected, and once none is connected the CVD is
    /// archived (it keeps its data, its devices leave it). The CVD is locked by the task's queue
    /// entry while it runs.
    /// </summary>
    [SerializableWorkTask(WorkTasks.ArchiveCvdTask)]
    public class ArchiveCvdWorkTask : StateTableWorkTask<ArchiveCvdEnvironment>
    {
        private static readonly IDictionary<TaskState, StateAndProgress> taskFsm = new Dictionary<TaskState, StateAndProgress>
        {
            { TaskState.Starting, new StateAndProgress { NextState = TaskState.DisconnectDevice, ProgressString = ManagementStrings.Starting(), EndProgress = 0, IsDbVisible = true } },
            { TaskState.DisconnectDevice, new StateAndProgress { NextState = TaskState.WaitForDevicesDisconnected, ProgressString = ManagementStrings.DisconnectDevices(), EndProgress = 10, IsDbVisible = true } },
            { TaskState.WaitForDevicesDisconnected, new StateAndProgress { NextState = TaskState.RemoveDevice, ProgressString = ManagementStrings.WaitForDevicesDisconnection(), EndProgress = 50, IsDbVisible = true } },
            { TaskState.RemoveDevice, new StateAndProgress { NextState = TaskState.Completed, ProgressString = ManagementStrings.ArchivingCVD(), EndProgress = 90, IsDbVisible = true } },
            { TaskState.Completed, new StateAndProgress { NextState = TaskState.Completed, ProgressString = ManagementStrings.Done(), EndProgress = 100, IsDbVisible = true } },
            { TaskState.Canceled, new StateAndProgress { NextState = TaskState.Canceled, ProgressString = ManagementStrings.Canceled(), EndProgress = 100, IsDbVisible = true } },
            { TaskState.Failed, new StateAndProgress { NextState = TaskState.Failed, ProgressString = ManagementStrings.Failed(), EndProgress = 100, IsDbVisible = true } }
        };

        public static string CreateTaskString(TaskId taskId, PvdId cvdId)
        {
            return new ArchiveCvdSerializableState { state = TaskState.Starting, taskId = taskId, executionPath = MoveStateCode.MoveDefaultPath, cvdId = cvdId }.Serialize();
        }

        public ArchiveCvdWorkTask(IServerCommonEnvironment serverCommonEnvironment, TaskId taskId, PvdId cvdId)
            : this(new TaskEnvironment(null, serverCommonEnvironment), CreateTaskString(taskId, cvdId))
        {
            TaskID = taskId;
        }

        public ArchiveCvdWorkTask(ITaskEnvironment env, string data)
            : base(env, data, taskFsm)
        {
        }

        protected override ArchiveCvdEnvironment CreateEnvironment(ITaskEnvironment env, ExecutionCallback onComplete)
        {
            return new ArchiveCvdEnvironment(env.ServerCommonEnvironment, onComplete);
        }

        protected override ITaskStep GetStateStep()
        {
            switch (State)
            {
                case TaskState.DisconnectDevice:
                    return stepFactory.CreateStatelessDeviceOperationsStep(taskEnvironment);
                case TaskState.WaitForDevicesDisconnected:
                    return stepFactory.CreateWaitForContainersDisconnectedStep(taskEnvironment);
                default:
                    return base.GetStateStep();
            }
        }
    }
}
