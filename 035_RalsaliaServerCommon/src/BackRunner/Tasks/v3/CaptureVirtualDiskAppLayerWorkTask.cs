using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments;
using Ralsalia.Server.Common.BackRunner.TaskSteps;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.BackRunner.Tasks.v3
{
    /// <summary>
    /// Makes an app layer of a virtual disk on a volume: the disk is copied there in parts, the
    /// layer is made of it, and the task waits until the layer is in place.
    /// </summary>
    [SerializableWorkTask(WorkTasks.CaptureVirtualDiskAppLayer)]
    public class CaptureVirtualDiskAppLayerWorkTask : StateTableWorkTask<VirtualDiskAppLayerEnvironment>
    {
        private static readonly IDictionary<TaskState, StateAndProgress> taskFsm = new Dictionary<TaskState, StateAndProgress>
        {
            { TaskState.Starting, new StateAndProgress { NextState = TaskState.CopyFilesToTarget, ProgressString = ManagementStrings.Starting(), EndProgress = 0, IsDbVisible = true } },
            { TaskState.CopyFilesToTarget, new StateAndProgress { NextState = TaskState.CaptureLayer, ProgressString = ManagementStrings.CopyVirtualDisk(), EndProgress = 70, IsDbVisible = true } },
            { TaskState.CaptureLayer, new StateAndProgress { NextState = TaskState.WaitForConditionSatisfaction, ProgressString = ManagementStrings.CaptureAppLayerFromVirtualDisk(), EndProgress = 80, IsDbVisible = true } },
            { TaskState.WaitForConditionSatisfaction, new StateAndProgress { NextState = TaskState.Completed, ProgressString = ManagementStrings.WaitingForCaptureAppLayerFromVirtualDisk(), EndProgress = 95, IsDbVisible = true } },
            { TaskState.Completed, new StateAndProgress { NextState = TaskState.Completed, ProgressString = ManagementStrings.Done(), EndProgress = 100, IsDbVisible = true } },
            { TaskState.Canceled, new StateAndProgress { NextState = TaskState.Canceled, ProgressString = ManagementStrings.Canceled(), EndProgress = 100, IsDbVisible = true } },
            { TaskState.Failed, new StateAndProgress { NextState = TaskState.Failed, ProgressString = ManagementStrings.Failed(), EndProgress = 100, IsDbVisible = true } }
        };

        public CaptureVirtualDiskAppLayerWorkTask(IServerCommonEnvironment serverCommonEnvironment, TaskId taskId, string virtualDiskPath, string appLayerName,
            int volumeId, string[] licenseKeys)
            : this(new TaskEnvironment(null, serverCommonEnvironment),
                   VirtualDiskAppLayerEnvironment.CreateTaskString(taskId, virtualDiskPath, appLayerName, volumeId, licenseKeys))
        {
            TaskID = taskId;
        }

        public CaptureVirtualDiskAppLayerWorkTask(ITaskEnvironment env, string data)
            : base(env, data, taskFsm)
        {
            PrepareDiskActivityTaskEnvironment();
        }

        protected override VirtualDiskAppLayerEnvironment CreateEnvironment(ITaskEnvironment env, ExecutionCallback onComplete)
        {
            return new VirtualDiskAppLayerEnvironment(env.ServerCommonEnvironment, onComplete);
        }

        protected override ITaskStep GetStateStep()
        {
            switch (State)
            {
                case TaskState.CopyFilesToTarget:
                    return stepFactory.CreateCopyVirtualDiskStep(taskEnvironment);
                case TaskState.CaptureLayer:
                    return stepFactory.CreateMountVirutalDiskAndCaptureAppLayer(taskEnvironment);
                case TaskState.WaitForConditionSatisfaction:
                    return stepFactory.CreateWaitForCaptureVirtualDiskFromVirtualDiskStep(taskEnvironment);
                default:
                    return base.GetStateStep();
            }
        }
    }
}
