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
    /// Moves the service files from the service files volume to another volume, which then
    /// becomes the service files volume.
    /// </summary>
    [SerializableWorkTask(WorkTasks.MoveServiceFilesTask)]
    public class MoveServiceFilesWorkTask : StateTableWorkTask<MoveServiceFilesEnvironment>
    {
        private static readonly IDictionary<TaskState, StateAndProgress> taskFsm = new Dictionary<TaskState, StateAndProgress>
        {
            { TaskState.Starting, new StateAndProgress { NextState = TaskState.CheckConditions, ProgressString = ManagementStrings.Starting(), EndProgress = 0, IsDbVisible = true } },
            { TaskState.CheckConditions, new StateAndProgress { NextState = TaskState.CleanDestination, ProgressString = ManagementStrings.CheckServiceFilesExistance(), EndProgress = 5, IsDbVisible = true } },
            { TaskState.CleanDestination, new StateAndProgress { NextState = TaskState.CopyFilesToTarget, ProgressString = ManagementStrings.RemoveServiceFilesFromDestinationVolume(), EndProgress = 10, IsDbVisible = true } },
            { TaskState.CopyFilesToTarget, new StateAndProgress { NextState = TaskState.UpdateDbObjects, ProgressString = ManagementStrings.CopyServiceFilesToDestinationVolume(), EndProgress = 80, IsDbVisible = true } },
            { TaskState.UpdateDbObjects, new StateAndProgress { NextState = TaskState.RemoveFilesFromSource, ProgressString = ManagementStrings.ChangeServiceFilesVolume("{0}"), EndProgress = 85, IsDbVisible = true } },
            { TaskState.RemoveFilesFromSource, new StateAndProgress { NextState = TaskState.Completed, ProgressString = ManagementStrings.RemoveServiceFilesOnSourceVolume(), EndProgress = 95, IsDbVisible = true } },
            { TaskState.Completed, new StateAndProgress { NextState = TaskState.Completed, ProgressString = ManagementStrings.Done(), EndProgress = 100, IsDbVisible = true } },
            { TaskState.Canceled, new StateAndProgress { NextState = TaskState.Canceled, ProgressString = ManagementStrings.Canceled(), EndProgress = 100, IsDbVisible = true } },
            { TaskState.Failed, new StateAndProgress { NextState = TaskState.Failed, ProgressString = ManagementStrings.Failed(), EndProgress = 100, IsDbVisible = true } }
        };

        public MoveServiceFilesWorkTask(IServerCommonEnvironment serverCommonEnvironment, TaskId taskId, int targetVolumeId)
            : this(new TaskEnvironment(null, serverCommonEnvironment), RemoveVolumeWorkTask.CreateTaskString(taskId, targetVolumeId))
        {
            TaskID = taskId;
        }

        public MoveServiceFilesWorkTask(ITaskEnvironment env, string data)
            : base(env, data, taskFsm)
        {
            PrepareDiskActivityTaskEnvironment();
            progressFormater = new MultipleEntitiesTaskProgress<string>(new[] { taskEnvironment.TargetVolumeName }, 0);
        }

        protected override MoveServiceFilesEnvironment CreateEnvironment(ITaskEnvironment env, ExecutionCallback onComplete)
        {
            return new MoveServiceFilesEnvironment(env.ServerCommonEnvironment, onComplete);
        }

        protected override ITaskStep GetStateStep()
        {
            return State == TaskState.CopyFilesToTarget ? stepFactory.CreateDiskScannerStep(taskEnvironment) : base.GetStateStep();
        }
    }
}
