using System.Collections.Generic;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments;
using Ralsalia.Server.Common.BackRunner.TaskSteps;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.BackRunner.Tasks.v3
{
    /// <summary>
    /// Goes over the mounted volumes one after the other without end, pausing between them, and
    /// deletes on each the folders of work tasks no longer in the queue. It has no task of its own.
    /// </summary>
    [SerializableWorkTask(WorkTasks.EternalCleanerTask)]
    public class EternalCleanerWorkTask : StateTableWorkTask<BackgroundVolumeEnvironment>
    {
        private static readonly IDictionary<TaskState, StateAndProgress> taskFsm = new Dictionary<TaskState, StateAndProgress>
        {
            { TaskState.Starting, new InvisibleState { NextState = TaskState.NextVolume } },
            { TaskState.NextVolume, new InvisibleState { NextState = TaskState.MarkLostTasks } },
            { TaskState.MarkLostTasks, new InvisibleState { NextState = TaskState.CleanDestination } },
            { TaskState.CleanDestination, new InvisibleState { NextState = TaskState.RescheduleTask } },
            { TaskState.RescheduleTask, new InvisibleState { NextState = TaskState.NextVolume } },
            { TaskState.Completed, new InvisibleState { NextState = TaskState.Completed } },
            { TaskState.Canceled, new InvisibleState { NextState = TaskState.Canceled } },
            { TaskState.Failed, new InvisibleState { NextState = TaskState.Failed } }
        };

        public EternalCleanerWorkTask(IServerCommonEnvironment serverCommonEnvironment)
            : this(new TaskEnvironment(null, serverCommonEnvironment), BackgroundVolumeEnvironment.CreateTaskString())
        {
        }

        public EternalCleanerWorkTask(ITaskEnvironment env, string data)
            : base(env, data, taskFsm)
        {
        }

        protected override BackgroundVolumeEnvironment CreateEnvironment(ITaskEnvironment env, ExecutionCallback onComplete)
        {
            return new BackgroundVolumeEnvironment(env.ServerCommonEnvironment, onComplete);
        }

        /// <summary>
        /// A failed pass goes on with the next volume after the pause.
        /// </summary>
        protected override TaskState FailureState
        {
            get { return TaskState.RescheduleTask; }
        }

        protected override ITaskStep GetStateStep()
        {
            switch (State)
            {
                case TaskState.NextVolume:
                    return stepFactory.CreateCyclicVolumeIterationStep(taskEnvironment);
                case TaskState.MarkLostTasks:
                    return stepFactory.CreateTaskStep(State, taskEnvironment);
                case TaskState.RescheduleTask:
                    return stepFactory.CreateRescheduleTaskStep(taskEnvironment);
                default:
                    return base.GetStateStep();
            }
        }
    }

    /// <summary>
    /// Goes over the mounted volumes one after the other without end and reads on each the entries of the single-instance store changed since its last full pass.
    /// It has no task of its own; the management server pauses it while the setting that enables
    /// it is off.
    /// </summary>
    [SerializableWorkTask(WorkTasks.SisIntegrityBackgroundTask)]
    public class SisIntegrityBackgroundWorkTask : StateTableWorkTask<BackgroundVolumeEnvironment>
    {
        private static readonly IDictionary<TaskState, StateAndProgress> taskFsm = new Dictionary<TaskState, StateAndProgress>
        {
            { TaskState.Starting, new InvisibleState { NextState = TaskState.NextVolume } },
            { TaskState.NextVolume, new InvisibleState { NextState = TaskState.ScanSisArea } },
            { TaskState.ScanSisArea, new InvisibleState { NextState = TaskState.NextVolume } },
            { TaskState.Completed, new InvisibleState { NextState = TaskState.Completed } },
            { TaskState.Canceled, new InvisibleState { NextState = TaskState.Canceled } },
            { TaskState.Failed, new InvisibleState { NextState = TaskState.Failed } }
        };

        public SisIntegrityBackgroundWorkTask(IServerCommonEnvironment serverCommonEnvironment)
            : this(new TaskEnvironment(null, serverCommonEnvironment), BackgroundVolumeEnvironment.CreateTaskString())
        {
        }

        public SisIntegrityBackgroundWorkTask(ITaskEnvironment env, string data)
            : base(env, data, taskFsm)
        {
            PrepareDiskActivityTaskEnvironment();
        }

        protected override BackgroundVolumeEnvironment CreateEnvironment(ITaskEnvironment env, ExecutionCallback onComplete)
        {
            return new BackgroundVolumeEnvironment(env.ServerCommonEnvironment, onComplete);
        }

        /// <summary>
        /// A failed pass goes on with the next volume.
        /// </summary>
        protected override TaskState FailureState
        {
            get { return TaskState.NextVolume; }
        }

        protected override ITaskStep GetStateStep()
        {
            switch (State)
            {
                case TaskState.NextVolume:
                    return stepFactory.CreateCyclicVolumeIterationStep(taskEnvironment);
                case TaskState.ScanSisArea:
                    return stepFactory.CreateScanSisAreaStep(taskEnvironment);
                default:
                    return base.GetStateStep();
            }
        }
    }
}
