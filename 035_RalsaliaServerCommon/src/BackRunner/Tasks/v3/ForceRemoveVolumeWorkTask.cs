using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.BackRunner.Tasks.v3
{
    /// <summary>
    /// Removes a volume that still holds data: it is marked force-removing and unmounted, the
    /// devices of its CVDs are disconnected, the CVDs removed, the layers that lie on no other
    /// volume made obsolete and the pending assignments of its layers cancelled; then its record
    /// is deleted.
    /// </summary>
    [SerializableWorkTask(WorkTasks.ForceRemoveVolumeTask)]
    public class ForceRemoveVolumeWorkTask : StateTableWorkTask<RemoveVolumeEnvironment>
    {
        private static readonly IDictionary<TaskState, StateAndProgress> taskFsm = new Dictionary<TaskState, StateAndProgress>
        {
            { TaskState.Starting, new StateAndProgress { NextState = TaskState.UnmountVolume, ProgressString = ManagementStrings.Starting(), EndProgress = 0, IsDbVisible = true } },
            { TaskState.UnmountVolume, new StateAndProgress { NextState = TaskState.DisconnectDevice, ProgressString = ManagementStrings.UnmountVolume(), EndProgress = 10, IsDbVisible = true } },
            { TaskState.DisconnectDevice, new StateAndProgress { NextState = TaskState.RemoveCvdFromDb, ProgressString = ManagementStrings.DisconnectDevices(), EndProgress = 20, IsDbVisible = true } },
            { TaskState.RemoveCvdFromDb, new StateAndProgress { NextState = TaskState.RemoveBiFromDb, ProgressString = ManagementStrings.RemoveUnusableCvds(), EndProgress = 50, IsDbVisible = true } },
            { TaskState.RemoveBiFromDb, new StateAndProgress { NextState = TaskState.ClearLayerAssignments, ProgressString = ManagementStrings.MarkUnusableLayersAsObsolete(), EndProgress = 70, IsDbVisible = true } },
            { TaskState.ClearLayerAssignments, new StateAndProgress { NextState = TaskState.RemoveVolume, ProgressString = ManagementStrings.RemovePendingLayerReferences(), EndProgress = 80, IsDbVisible = true } },
            { TaskState.RemoveVolume, new StateAndProgress { NextState = TaskState.Completed, ProgressString = ManagementStrings.DeletingVolume(), EndProgress = 90, IsDbVisible = true } },
            { TaskState.Completed, new StateAndProgress { NextState = TaskState.Completed, ProgressString = ManagementStrings.Done(), EndProgress = 100, IsDbVisible = true } },
            { TaskState.Canceled, new StateAndProgress { NextState = TaskState.Canceled, ProgressString = ManagementStrings.Canceled(), EndProgress = 100, IsDbVisible = true } },
            { TaskState.Failed, new StateAndProgress { NextState = TaskState.Failed, ProgressString = ManagementStrings.Failed(), EndProgress = 100, IsDbVisible = true } }
        };

        public ForceRemoveVolumeWorkTask(IServerCommonEnvironment serverCommonEnvironment, TaskId taskId, int volumeId)
            : this(new TaskEnvironment(null, serverCommonEnvironment), RemoveVolumeWorkTask.CreateTaskString(taskId, volumeId))
        {
            TaskID = taskId;
        }

        public ForceRemoveVolumeWorkTask(ITaskEnvironment env, string data)
            : base(env, data, taskFsm)
        {
        }

        protected override RemoveVolumeEnvironment CreateEnvironment(ITaskEnvironment env, ExecutionCallback onComplete)
        {
            return new RemoveVolumeEnvironment(env.ServerCommonEnvironment, true, onComplete);
        }
    }
}
