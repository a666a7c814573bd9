using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
using Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.BackRunner.Tasks.v3
{
    /// <summary>
    /// Removes a volume from the system: it is marked removing and the servers unmount it, then
    /// its record is deleted. The data on the volume stays where it is.
    /// </summary>
    [SerializableWorkTask(WorkTasks.RemoveVolumeTask)]
    public class RemoveVolumeWorkTask : StateTableWorkTask<RemoveVolumeEnvironment>
    {
        private static readonly IDictionary<TaskState, StateAndProgress> taskFsm = new Dictionary<TaskState, StateAndProgress>
        {
            { TaskState.Starting, new StateAndProgress { NextState = TaskState.UnmountVolume, ProgressString = ManagementStrings.Starting(), EndProgress = 0, IsDbVisible = true } },
            { TaskState.UnmountVolume, new StateAndProgress { NextState = TaskState.RemoveVolume, ProgressString = ManagementStrings.UnmountVolume(), EndProgress = 30, IsDbVisible = true } },
            { TaskState.RemoveVolume, new StateAndProgress { NextState = TaskState.Completed, ProgressString = ManagementStrings.DeleteVolume(), EndProgress = 90, IsDbVisible = true } },
            { TaskState.Completed, new StateAndProgress { NextState = TaskState.Completed, ProgressString = ManagementStrings.Done(), EndProgress = 100, IsDbVisible = true } },
            { TaskState.Canceled, new StateAndProgress { NextState = TaskState.Canceled, ProgressString = ManagementStrings.Canceled(), EndProgress = 100, IsDbVisible = true } },
            { TaskState.Failed, new StateAndProgress { NextState = TaskState.Failed, ProgressString = ManagementStrings.Failed(), EndProgress = 100, IsDbVisible = true } }
        };

        public static string CreateTaskString(TaskId taskId, int volumeId)
        {
            return new VolumeSerializableState { state = TaskState.Starting, taskId = taskId, executionPath = MoveStateCode.MoveDefaultPath, volumeId = volumeId }.Serialize();
        }

        public RemoveVolumeWorkTask(IServerCommonEnvironment serverCommonEnvironment, TaskId taskId, int volumeId)
            : this(new TaskEnvironment(null, serverCommonEnvironment), CreateTaskString(taskId, volumeId))
        {
            TaskID = taskId;
        }

        public RemoveVolumeWorkTask(ITaskEnvironment env, string data)
            : base(env, data, taskFsm)
        {
        }

        protected override RemoveVolumeEnvironment CreateEnvironment(ITaskEnvironment env, ExecutionCallback onComplete)
        {
            return new RemoveVolumeEnvironment(env.ServerCommonEnvironment, false, onComplete);
        }
    }
}
