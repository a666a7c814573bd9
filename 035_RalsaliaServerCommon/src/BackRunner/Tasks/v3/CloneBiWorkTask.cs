using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments;
using Ralsalia.Server.Common.BackRunner.TaskSteps;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.BackRunner.Tasks.v3
{
    /// <summary>
    /// Clones layers onto a volume, one after the other, so that the CVDs there can take them.
    /// </summary>
    [SerializableWorkTask(WorkTasks.CloneBiTask)]
    public class CloneBiWorkTask : StateTableWorkTask<CloneBiEnvironment>
    {
        private static readonly IDictionary<TaskState, StateAndProgress> taskFsm = new Dictionary<TaskState, StateAndProgress>
        {
            { TaskState.Starting, new StateAndProgress { NextState = TaskState.CopyFilesToTarget, ProgressString = ManagementStrings.Starting(), EndProgress = 0, IsDbVisible = true } },
            { TaskState.CopyFilesToTarget, new StateAndProgress { NextState = TaskState.UpdateDbObjects, ProgressString = ManagementStrings.CloneLayerX("{0}"), EndProgress = 80, IsDbVisible = true } },
            { TaskState.UpdateDbObjects, new StateAndProgress { NextState = TaskState.MoveToNextEntity, ProgressString = ManagementStrings.CompleteCloneLayerX("{0}"), EndProgress = 95, IsDbVisible = true } },
            { TaskState.MoveToNextEntity, new InvisibleState { NextState = TaskState.Completed } },
            { TaskState.AbortCurrentAction, new InvisibleState { NextState = TaskState.Failed } },
            { TaskState.Completed, new StateAndProgress { NextState = TaskState.Completed, ProgressString = ManagementStrings.Done(), EndProgress = 100, IsDbVisible = true } },
            { TaskState.Canceled, new StateAndProgress { NextState = TaskState.Canceled, ProgressString = ManagementStrings.Canceled(), EndProgress = 100, IsDbVisible = true } },
            { TaskState.Failed, new StateAndProgress { NextState = TaskState.Failed, ProgressString = ManagementStrings.Failed(), EndProgress = 100, IsDbVisible = true } }
        };

        public CloneBiWorkTask(IServerCommonEnvironment serverCommonEnvironment, TaskId taskId, IList<ImageIdentifier> layers, int volumeId)
            : this(new TaskEnvironment(null, serverCommonEnvironment), CloneBiEnvironment.CreateTaskString(taskId, layers, volumeId))
        {
            TaskID = taskId;
        }

        public CloneBiWorkTask(ITaskEnvironment env, string data)
            : base(env, data, taskFsm)
        {
            PrepareDiskActivityTaskEnvironment();
        }

        protected override CloneBiEnvironment CreateEnvironment(ITaskEnvironment env, ExecutionCallback onComplete)
        {
            return new CloneBiEnvironment(env.ServerCommonEnvironment, onComplete);
        }

        protected override void OnStartRunTask(IQueueStatus queueStatus)
        {
            base.OnStartRunTask(queueStatus);
            progressFormater = new MultipleEntitiesTaskProgress<string>(taskEnvironment.LayerNames, taskEnvironment.Index);
        }

        /// <summary>
        /// After a layer, the task goes on with the next one from its copy.
        /// </summary>
        protected override TaskState NextState(TaskState state)
        {
            if (state == TaskState.MoveToNextEntity && taskEnvironment.MoveToNextLayer())
            {
                ((MultipleEntitiesTaskProgress<string>)progressFormater).MoveNext();
                return TaskState.CopyFilesToTarget;
            }
            return base.NextState(state);
        }

        protected override TaskState FailureState
        {
            get { return State == TaskState.Failed ? TaskState.Failed : TaskState.AbortCurrentAction; }
        }

        protected override ITaskStep GetStateStep()
        {
            return State == TaskState.CopyFilesToTarget ? stepFactory.CreateDiskScannerStep(taskEnvironment) : base.GetStateStep();
        }
    }
}
