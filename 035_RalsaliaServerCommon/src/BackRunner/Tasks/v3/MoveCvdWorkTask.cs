/*
 * Runs a background task that moves one or more CVDs to a target volume, or to a volume chosen
 * automatically when none is given. Four static maps are built once and shared by every instance.
 * Each map gives, for a TaskState, the next state, a progress message, a progress percentage and
 * whether the state is shown. LoadAppropriateStateMachine picks one of these maps from the
 * environment's execution path. GetStep returns the step for the current state, and the step's
 * result reaches RunStateMachine, which the environment receives as a callback; it either advances
 * along the map or switches to the failure or cancel path. The current state, the execution path,
 * the CVD list and the target all live in the MoveCvdEnvironment, which also serializes them, so
 * the second constructor can rebuild a task from its string.
 */
namespace Ralsalia.Server.Common.BackRunner.Tasks.v3
{
    using System;
    using System.Collections.Generic;

    using Ralsalia.Server.Common.BackRunner.TaskSteps;
    using Ralsalia.Server.Common.BackRunner.Tasks;
    using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
    using Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments;
    using Ralsalia.Server.Common.Environments;
    using Ralsalia.Server.Common.Utils;
    using Ralsalia.Common;
    using Ralsalia.Common.Events;
    using Ralsalia.Common.Exceptions;
    using Ralsalia.Common.Logger;
    using Ralsalia.Common.SerializedObjects;

    /// <summary>
    /// This task moves a cvd to a new volume.
    /// </summary>
    [SerializableWorkTask(WorkTasks.MoveCvdTask)]
    public class MoveCvdWorkTask : WorkTaskV3Base
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(MoveCvdWorkTask));

        /// <summary>
        /// Created in both constructors before anything else reads it, because State, TaskId,
        /// Deserialize and Serialize all delegate to it.
        /// </summary>
        private readonly MoveCvdEnvironment taskEnvironment; // different location for storing the state

        /// <summary>
        /// FSM for state transitions and messaging in default execution path.
        /// </summary>
        private static readonly IDictionary<TaskState, StateAndProgress> taskFsm = new Dictionary<TaskState, StateAndProgress>();

        /// <summary>
        /// FSM for state transitions and messaging in change entity execution path.
        /// </summary>
        private static readonly IDictionary<TaskState, StateAndProgress> changePathTaskFsm = new Dictionary<TaskState, StateAndProgress>();

        /// <summary>
        /// FSM for state transitions and messaging in cancel execution path.
        /// </summary>
        private static readonly IDictionary<TaskState, StateAndProgress> cancelPathTaskFsm = new Dictionary<TaskState, StateAndProgress>();

        /// <summary>
        /// FSM for state transitions and messaging in fail execution path.
        /// </summary>
        private static readonly IDictionary<TaskState, StateAndProgress> failPathTaskFsm = new Dictionary<TaskState, StateAndProgress>();

        /// <summary>
        /// Runs once before the type is first used, so all four maps are filled before any instance
        /// loads one. Dictionary.Add throws on a duplicate key, so each map holds at most one entry
        /// per state.
        /// </summary>
        static MoveCvdWorkTask()
        {
            CreateDefaultPathStateMachine();
            CreateChangePathStateMachine();
            CreateCancelPathStateMachine();
            CreateFailPathStateMachine();
        }

        // that should be defined by each task:
        private static void CreateDefaultPathStateMachine()
        {
            // The main chain starts here. Queued, Starting, SaveCvdProperties, SuspendDevices,
            // WaitForDevicesDisconnected, WaitForFlattening, RemoveCvdFromDisk,
            // RemoveCvdTemporaryStorage, ValidateEnoughDiskSpace, CreateBisListToClone,
            // WaitForBiClone, PrepareForCvdCopy, CopyFilesToTarget, MoveFilesToTarget,
            // ChangeCvdVolume, RestoreDevicesState, PrepareForCvdRemove, MoveCvdToTempLocation and
            // MoveToNextEntity lead to Completed. Every entry with EndProgress -1 also has a null
            // message and IsDbVisible false.
            taskFsm.Add(TaskState.Queued,        new StateAndProgress { NextState = TaskState.Starting,                  ProgressString = null,                                             EndProgress = -1,  IsDbVisible = false });
            taskFsm.Add(TaskState.Starting,      new StateAndProgress { NextState = TaskState.SaveCvdProperties,         ProgressString = ManagementStrings.Starting(),                     EndProgress = 0,   IsDbVisible = true  });
            // Start is the state a freshly built task begins in (see CreateTaskString). It joins
            // the chain at SaveCvdProperties, the same as Starting.
            taskFsm.Add(TaskState.Start,         new StateAndProgress { NextState = TaskState.SaveCvdProperties,         ProgressString = ManagementStrings.Starting(),                     EndProgress = 0,   IsDbVisible = true  });
            taskFsm.Add(TaskState.SaveCvdProperties, new StateAndProgress { NextState = TaskState.SuspendDevices,        ProgressString = null,                                             EndProgress = -1,  IsDbVisible = false });
            taskFsm.Add(TaskState.SuspendDevices, new StateAndProgress { NextState = TaskState.WaitForDevicesDisconnected, ProgressString = ManagementStrings.DisconnectDevicesForCvdX(),     EndProgress = 5,   IsDbVisible = true  });
            // WaitForDisconnect is not the NextState of any entry. It only continues a task whose
            // state was set to it, and it merges into the chain at WaitForFlattening.
            taskFsm.Add(TaskState.WaitForDisconnect, new StateAndProgress { NextState = TaskState.WaitForFlattening,   ProgressString = ManagementStrings.WaitForDevicesDisconnection(),    EndProgress = 15,  IsDbVisible = true  });
            taskFsm.Add(TaskState.WaitForDevicesDisconnected, new StateAndProgress { NextState = TaskState.WaitForFlattening, ProgressString = ManagementStrings.WaitForDevicesDisconnection(), EndProgress = 15,  IsDbVisible = true });
            taskFsm.Add(TaskState.WaitForFlattening, new StateAndProgress { NextState = TaskState.RemoveCvdFromDisk,    ProgressString = null,                                             EndProgress = -1,  IsDbVisible = false });
            // CleanDestination, CopyCvd, RemoveFilesFromSource and DeleteCvd are likewise targets
            // of no entry here. They rejoin the chain at the point matching their work.
            taskFsm.Add(TaskState.CleanDestination,   new StateAndProgress { NextState = TaskState.RemoveCvdTemporaryStorage, ProgressString = ManagementStrings.DeleteCVDFiles(),                      EndProgress = 45,  IsDbVisible = true  });
            taskFsm.Add(TaskState.RemoveCvdFromDisk,  new StateAndProgress { NextState = TaskState.RemoveCvdTemporaryStorage, ProgressString = ManagementStrings.DeleteCVDFiles(),                      EndProgress = 45,  IsDbVisible = true  });
            taskFsm.Add(TaskState.RemoveCvdTemporaryStorage, new StateAndProgress { NextState = TaskState.ValidateEnoughDiskSpace, ProgressString = ManagementStrings.DeleteCVDFiles(),                 EndProgress = 55,  IsDbVisible = true  });
            taskFsm.Add(TaskState.ValidateEnoughDiskSpace, new StateAndProgress { NextState = TaskState.CreateBisListToClone, ProgressString = null,                                                       EndProgress = -1,  IsDbVisible = false });
            taskFsm.Add(TaskState.CreateBisListToClone, new StateAndProgress { NextState = TaskState.WaitForBiClone,    ProgressString = null,                                                       EndProgress = -1,  IsDbVisible = false });
            taskFsm.Add(TaskState.WaitForBiClone,     new StateAndProgress { NextState = TaskState.PrepareForCvdCopy,         ProgressString = ManagementStrings.WaitingForLayerClone(),         EndProgress = 60,  IsDbVisible = true  });
            taskFsm.Add(TaskState.PrepareForCvdCopy,  new StateAndProgress { NextState = TaskState.CopyFilesToTarget,        ProgressString = null,                                             EndProgress = -1,  IsDbVisible = false });
            // Only the copy entries carry a StartProgress. Copying is therefore given the range
            // from 60 to 75, while the other states give only an end value.
            taskFsm.Add(TaskState.CopyFilesToTarget,  new StateAndProgress { NextState = TaskState.MoveFilesToTarget,        ProgressString = ManagementStrings.CopyCVDFiles(),                 StartProgress = 60, EndProgress = 75, IsDbVisible = true  });
            taskFsm.Add(TaskState.CopyCvd,            new StateAndProgress { NextState = TaskState.MoveFilesToTarget,        ProgressString = ManagementStrings.CopyCVDFiles(),                 StartProgress = 60, EndProgress = 75, IsDbVisible = true });
            taskFsm.Add(TaskState.MoveFilesToTarget,  new StateAndProgress { NextState = TaskState.ChangeCvdVolume,         ProgressString = null,                                             EndProgress = -1,  IsDbVisible = false });
            taskFsm.Add(TaskState.ChangeCvdVolume,    new StateAndProgress { NextState = TaskState.RestoreDevicesState,       ProgressString = null,                                             EndProgress = -1,  IsDbVisible = false });
            taskFsm.Add(TaskState.RestoreDevicesState, new StateAndProgress { NextState = TaskState.PrepareForCvdRemove,     ProgressString = ManagementStrings.ResumingDeviceOperations(),     EndProgress = 80,  IsDbVisible = true  });
            // These entries mirror the cancel path. A task on the default path whose state becomes
            // CancelAction ends at MoveToNextEntity rather than Canceled.
            taskFsm.Add(TaskState.CancelAction,       new StateAndProgress { NextState = TaskState.AbortCurrentAction,       ProgressString = ManagementStrings.CanceledByUser(),               EndProgress = 80,  IsDbVisible = true  });
            taskFsm.Add(TaskState.AbortCurrentAction, new StateAndProgress { NextState = TaskState.RestoreOldDevicesState,   ProgressString = null,                                             EndProgress = -1,  IsDbVisible = false });
            taskFsm.Add(TaskState.RestoreOldDevicesState, new StateAndProgress { NextState = TaskState.MoveToNextEntity,     ProgressString = ManagementStrings.ResumingDeviceOperations(),     EndProgress = 84,  IsDbVisible = true  });
            taskFsm.Add(TaskState.PrepareForCvdRemove, new StateAndProgress { NextState = TaskState.MoveCvdToTempLocation,  ProgressString = null,                                               EndProgress = -1,  IsDbVisible = false });
            taskFsm.Add(TaskState.MoveCvdToTempLocation,    new StateAndProgress { NextState = TaskState.MoveToNextEntity,        ProgressString = ManagementStrings.DeleteCVDFiles(),               EndProgress = 85,    IsDbVisible = true  });
            taskFsm.Add(TaskState.RemoveFilesFromSource, new StateAndProgress { NextState = TaskState.MoveToNextEntity,      ProgressString = ManagementStrings.DeleteCVDFiles(),               StartProgress = 85, EndProgress = 90, IsDbVisible = true  });
            taskFsm.Add(TaskState.DeleteCvd,            new StateAndProgress { NextState = TaskState.MoveToNextEntity,        ProgressString = ManagementStrings.DeleteCVDFiles(),               StartProgress = 85, EndProgress = 90, IsDbVisible = true  });
            taskFsm.Add(TaskState.MoveToNextEntity,  new StateAndProgress { NextState = TaskState.Completed,                ProgressString = null,                                             EndProgress = -1,  IsDbVisible = false });
            // In this map ChangeTaskExecutionPath leads back to SaveCvdProperties, so the chain
            // restarts from SaveCvdProperties for another CVD.
            taskFsm.Add(TaskState.ChangeTaskExecutionPath,  new StateAndProgress { NextState = TaskState.SaveCvdProperties,        ProgressString = null,                                              EndProgress = -1,  IsDbVisible = false });
            // Completed, like Canceled and Failed in the other maps, points to itself, so a
            // terminal state stays put if the machine is run again.
            taskFsm.Add(TaskState.Completed,          new StateAndProgress { NextState = TaskState.Completed,                ProgressString = ManagementStrings.Done(),                         EndProgress = 100, IsDbVisible = true  });
        }

        /// <summary>
        /// Has a single entry, so a task on this path can advance only from MoveToNextEntity. Any
        /// other state would not be a key of the loaded map.
        /// </summary>
        private static void CreateChangePathStateMachine()
        {
            changePathTaskFsm.Add(TaskState.MoveToNextEntity, new StateAndProgress { NextState = TaskState.ChangeTaskExecutionPath, ProgressString = null, EndProgress = -1, IsDbVisible = false });
        }

        /// <summary>
        /// Undoes a move that was cancelled: it aborts the current action, restores the devices'
        /// earlier state and ends at Canceled.
        /// </summary>
        private static void CreateCancelPathStateMachine()
        {
            cancelPathTaskFsm.Add(TaskState.CancelAction, new StateAndProgress { NextState = TaskState.AbortCurrentAction, ProgressString = ManagementStrings.CanceledByUser(), EndProgress = 80, IsDbVisible = true });
            cancelPathTaskFsm.Add(TaskState.AbortCurrentAction, new StateAndProgress { NextState = TaskState.RestoreOldDevicesState, ProgressString = null, EndProgress = -1, IsDbVisible = false });
            cancelPathTaskFsm.Add(TaskState.RestoreOldDevicesState, new StateAndProgress { NextState = TaskState.Canceled, ProgressString = ManagementStrings.ResumingDeviceOperations(), EndProgress = 85, IsDbVisible = true });
            cancelPathTaskFsm.Add(TaskState.Canceled, new StateAndProgress { NextState = TaskState.Canceled, ProgressString = ManagementStrings.Canceled(), EndProgress = 100, IsDbVisible = true });
        }

        /// <summary>
        /// Identical to the cancel map except that RestoreOldDevicesState leads to Failed, so the
        /// final status tells a failure apart from a user cancellation.
        /// </summary>
        private static void CreateFailPathStateMachine()
        {
            failPathTaskFsm.Add(TaskState.CancelAction, new StateAndProgress { NextState = TaskState.AbortCurrentAction, ProgressString = ManagementStrings.CanceledByUser(), EndProgress = 80, IsDbVisible = true });
            failPathTaskFsm.Add(TaskState.AbortCurrentAction, new StateAndProgress { NextState = TaskState.RestoreOldDevicesState, ProgressString = null, EndProgress = -1, IsDbVisible = false });
            failPathTaskFsm.Add(TaskState.RestoreOldDevicesState, new StateAndProgress { NextState = TaskState.Failed, ProgressString = ManagementStrings.ResumingDeviceOperations(), EndProgress = 85, IsDbVisible = true });
            failPathTaskFsm.Add(TaskState.Failed, new StateAndProgress { NextState = TaskState.Failed, ProgressString = ManagementStrings.Failed(), EndProgress = 100, IsDbVisible = true });
        }

        /// <summary>
        /// Builds the initial serialized state for a new task. The constructor then feeds it
        /// through Deserialize, so new tasks and restored tasks are set up the same way.
        /// </summary>
        private static string CreateTaskString(TaskId taskId, Volume targetVolume, params PvdId[] cvdIds)
        {
            var taskState = new MoveCvdSerializableState
            {
                // currently we want to execute all steps from beginning to end
                currCvdIndex = -1,
                cvdIds = cvdIds,
                sourceVolumeId = -1,
                targetVolumeId = (targetVolume == null) ? -1 : targetVolume.Id,
                state = TaskState.Start,
                originalContainerState = new DeviceState[0],
                taskId = taskId,
                lastCopied = null,
                currCvdProgress = 0,
                currCvdSize = 0,
                autoSelectVolume = (targetVolume == null),
                executionPath = MoveStateCode.MoveDefaultPath
            };

            return taskState.Serialize();
        }

        /// <summary>
        /// Builds a new task from a target volume and CVD ids. No work queue scheduler is passed to
        /// the environment here, unlike the restoring constructor.
        /// </summary>
        public MoveCvdWorkTask(TaskId taskId, IServerCommonEnvironment serverCommonEnvironment, Volume targetVolume, params PvdId[] cvdIds)
            : base(serverCommonEnvironment)
        {
            this.taskEnvironment = new MoveCvdEnvironment(this.ServerCommonEnvironment, null, this.RunStateMachine);

            // Needs taskEnvironment to exist already, because Deserialize writes into it.
            this.Deserialize(CreateTaskString(taskId, targetVolume, cvdIds));

            // Sets TaskID on the base. The overridden TaskId property reads the id from the
            // deserialized state instead.
            this.TaskID = taskId;
        }

        /// <summary>
        /// Rebuilds a task from a string produced by Serialize. The environment is created before
        /// Deserialize is called, and it receives the task bound before the saved state is loaded
        /// into it.
        /// </summary>
        public MoveCvdWorkTask(ITaskEnvironment env, string data)
            : base(env.ServerCommonEnvironment)
        {
            this.PrepareDiskActivityTaskEnvironment();

            this.taskEnvironment = new MoveCvdEnvironment(this.ServerCommonEnvironment, env.WorkQueueScheduler, this.RunStateMachine);
            this.taskEnvironment.TaskBound = this.TaskBound;
            this.Deserialize(data);

            // Done last, because the progress formatter is read from the environment after it has
            // been filled.
            this.CreateAndSetCustomProgressFormater();
        }

        private void CreateAndSetCustomProgressFormater()
        {
            this.progressFormater = taskEnvironment.ProgressFormater;
        }

        /// <summary>
        /// Loads the appropriate state machine (FSM) that defines the sequence
        /// of states, between which the task flows, according to the execution path.
        /// </summary>
        protected override void LoadAppropriateStateMachine()
        {
            // An execution path not named below leaves this.fsm as it was.
            switch (this.taskEnvironment.ExecutionPath)
            {
                default:
                    break;
                case MoveStateCode.MoveDefaultPath:
                    this.fsm = taskFsm;
                    break;

                case MoveStateCode.MoveNextEntityPath:
                    this.fsm = changePathTaskFsm;
                    break;

                case MoveStateCode.MoveCancelPath:
                    this.fsm = cancelPathTaskFsm;
                    break;

                case MoveStateCode.MoveFailurePath:
                    this.fsm = failPathTaskFsm;
                    break;
            }
        }
        
        public override TaskId TaskId
        {
            get
            {
                // Read from the serialized state held by the environment, so it matches whatever
                // was deserialized.
                return this.MoveCvdTaskState.taskId;
            }
        }

        /// <summary>
        /// The state is kept in the environment rather than on the task, so Serialize and
        /// Deserialize carry it along.
        /// </summary>
        public override TaskState State
        {
            get
            {
                return this.taskEnvironment.State;
            }
            protected set
            {
                this.taskEnvironment.State = value;
            }
        }

        private MoveCvdSerializableState MoveCvdTaskState
        {
            get
            {
                return this.taskEnvironment.InnerState;
            }
        }

        /// <summary>
        /// True only on the cancel path. A task moved to the failure path is not reported as
        /// cancelled.
        /// </summary>
        public override bool IsCanceled()
        {
            return this.taskEnvironment.ExecutionPath == MoveStateCode.MoveCancelPath;
        }

        /// <summary>
        /// Chooses the step for the current state from stepFactory, giving every step the same
        /// environment. Several states share one step kind. A state with no case here throws
        /// TaskFatalException, so any state added to a map needs a case.
        /// </summary>
        public override ITaskStep GetStep()
        {
            switch (this.State)
            {
                case TaskState.Start:
                case TaskState.Queued:
                case TaskState.AbortCurrentAction:
                case TaskState.Starting:
                    // These states do no work of their own, so they get an empty step and the map
                    // simply advances past them.
                    return this.stepFactory.CreateEmptyStateStep(this.taskEnvironment);

                case TaskState.Canceled:
                case TaskState.Failed:
                case TaskState.Completed:
                    return this.stepFactory.CreateFinalStep(this.taskEnvironment);

                case TaskState.WaitForFlattening:
                    return this.stepFactory.CreateWaitForNoTasksRunningStep(this.taskEnvironment);

                case TaskState.MoveFilesToTarget:
                case TaskState.CleanDestination:
                case TaskState.RemoveFilesFromSource:
                case TaskState.CopyFilesToTarget:
                case TaskState.RemoveCvdTemporaryStorage:
                case TaskState.RemoveCvdFromDisk:
                case TaskState.CopyCvd:
                case TaskState.MoveCvdToTempLocation:
                case TaskState.DeleteCvd:
                    // All file copy, move and delete states share the disk scanner step. The
                    // environment's current state tells it which operation to run.
                    return this.stepFactory.CreateDiskScannerStep(this.taskEnvironment);

                case TaskState.SuspendDevices:
                    return this.stepFactory.CreateSuspendContainersStep(this.taskEnvironment);

                case TaskState.WaitForDisconnect:
                case TaskState.WaitForDevicesDisconnected:
                    return this.stepFactory.CreateWaitForContainersDisconnectedStep(this.taskEnvironment);

                case TaskState.ValidateEnoughDiskSpace:
                    return this.stepFactory.CreateValidateEnoughDiskSpaceStep(this.taskEnvironment);

                case TaskState.CancelAction:
                case TaskState.SaveCvdProperties:
                case TaskState.MoveToNextEntity:
                case TaskState.ChangeTaskExecutionPath:
                case TaskState.ChangeCvdVolume:
                case TaskState.PrepareForCvdCopy:
                case TaskState.PrepareForCvdRemove:
                    // These states run custom logic supplied by the environment rather than a
                    // generic step.
                    return this.stepFactory.CreateRunCustomStep(this.taskEnvironment);

                case TaskState.RestoreOldDevicesState:
                case TaskState.RestoreDevicesState:
                    return this.stepFactory.CreateRestoreContainersModeStep(this.taskEnvironment);

                case TaskState.CreateBisListToClone:
                    return this.stepFactory.CreateCreateBisToCloneStep(this.taskEnvironment);

                case TaskState.WaitForBiClone:
                    return this.stepFactory.CreateWaitForBisToCloneStep(this.taskEnvironment);

                default:
                    throw new TaskFatalException(String.Format("State {0} is unsupported", this.State));
            }
        }

        /// <summary>
        /// Jumps straight to AbortCurrentAction without changing the execution path. In every map
        /// that state leads to RestoreOldDevicesState.
        /// </summary>
        [PublicForTestPurposes]
        public void AbortCurrentMove()
        {
            this.State = TaskState.AbortCurrentAction;
        }

        /// <summary>
        /// Hands the queue status and the work queue id to the environment before a run starts.
        /// </summary>
        protected override void OnStartRunTask(IQueueStatus queueStatus)
        {
            this.taskEnvironment.QueueStatus = queueStatus;
            this.taskEnvironment.serializedId = this.WorkQueueId;
        }

        /// <summary>
        /// Handles a step error. A fatal exception is rethrown and nothing else here runs. A
        /// non-fatal one is logged and reported as a critical MOVE_CVD_FAILED event tagged with the
        /// current CVD id, and the task then moves to AbortCurrentAction.
        /// </summary>
        protected override void OnReportFailureRunTask(Exception e)
        {
            try
            {
                if (ExceptionUtils.IsExceptionFatal(e))
                {
                    throw e;
                }

                logger.Error("Fatal exception when running MoveCvd task, trying to resume devices.", e);

                this.ServerCommonEnvironment.EventLogger.ReportAndLogEvent(
                    EventSeverity.Critical,
                    ServerEventMajorCode.MOVE_CVD_FAILED,
                    ServerEventMinorCode.TASK_INCOMPLETE,
                    e,
                    new string[] { "CVD", this.taskEnvironment.CvdId.ToString() });
            }
            catch (Exception ex)
            {
                // The fatal exception rethrown in the try block lands here as well, and this check
                // lets it pass on.
                if (ExceptionUtils.IsExceptionFatal(ex))
                {
                    throw;
                }

                // Logs the original step error rather than the reporting error, so the cause of
                // the failure is kept.
                logger.Error("MoveCvd task failed to report event.", e);
            }

            // Reached for every non-fatal error, even when the event report itself failed. This
            // makes sure the devices are restored.
            this.AbortCurrentMove();
        }
        
        /// <summary>
        /// Advances the task once a step finishes. The base call runs first because, as noted
        /// below, it leaves this.fsm in the right state before any lookup.
        /// </summary>
        [PublicForTestPurposes]
        public override void RunStateMachine(StepExecutionResult result, Exception e)
        {
            // Invokes task state flow method in the Task parent class.
            // Also after this time this.fsm is in correct state.
            base.RunStateMachine(result, e);

            // Cancel control. To reach cancel state, .State must be changed to TaskState.CancelAction
            if (this.IsCanceled()) 
            {
                // On the cancel path the step's result is ignored and the machine always advances.
                // For example, CancelAction leads to AbortCurrentAction, then
                // RestoreOldDevicesState, then Canceled.
                taskEnvironment.State = fsm[State].NextState;
                return;
            }

            switch (result)
            {
                // Sets CancelAction and switches to the failure path. Once the failure map is
                // loaded, the task runs CancelAction, AbortCurrentAction and
                // RestoreOldDevicesState, then ends at Failed.
                case StepExecutionResult.ExecutionStopOnError:
                    taskEnvironment.State = TaskState.CancelAction;
                    taskEnvironment.ChangePathExecutionToFailure();
                    break;
                // The path changes before OnReportFailureRunTask sets AbortCurrentAction. The
                // failure map then goes from AbortCurrentAction to RestoreOldDevicesState to
                // Failed, without the CanceledByUser message that CancelAction carries.
                case StepExecutionResult.ExecutionHandleableError:
                    taskEnvironment.ChangePathExecutionToFailure();
                    this.OnReportFailureRunTask(e);
                    break;
                // The current State must be a key of the loaded map, because the dictionary
                // indexer throws KeyNotFoundException otherwise.
                case StepExecutionResult.ExecutionSuccess:
                    // go ahead for success.
                    taskEnvironment.State = fsm[State].NextState;
                    break;
                // Any other result leaves the state unchanged, so the same step is chosen again on
                // the next run.
                default:
                    break;
            }
        }
        
        public Volume TargetVolume
        {
            get
            {
                // Comes from the environment, which can differ from the constructor argument when
                // the volume is chosen automatically.
                return this.taskEnvironment.TargetVolume;
            }
        }

        public PvdId[] CvdIds
        {
            get
            {
                // The CVD ids as stored in the serialized state, returned as that array itself.
                return this.MoveCvdTaskState.cvdIds;
            }
        }

        private void Deserialize(string data)
        {
            this.taskEnvironment.Deserialize(data);
        }
        
        /// <summary>
        /// Cancels from any state. It removes the task bound, switches to the cancel path and sets
        /// CancelAction before calling RunTask, so that run starts the cancel sequence. The base
        /// cancellation runs only after that.
        /// </summary>
        public override void CancelTask()
        {
            this.taskEnvironment.TaskBound = new UnboundedTaskBound();
            this.taskEnvironment.ChangePathExecutionToCancel();
            this.State = TaskState.CancelAction;
            
            this.RunTask(new QueueStatus());

            base.CancelTask();
        }

        /// <summary>
        /// Returns the environment's serialized form, which the restoring constructor accepts.
        /// </summary>
        public override string Serialize()
        {
            return this.taskEnvironment.Serialize();
        }
    }
}
