/*
 * Removes a list of CVDs as a resumable background task driven by lookup tables. Four static
 * tables map each BackRunner.TaskState to its next state plus progress text and range: the default
 * removal sequence, a change-path table, a cancel path and a failure path.
 * LoadAppropriateStateMachine picks one of them by the environment's execution path. GetStep turns
 * the current state into a step from stepFactory, and RunStateMachine, which is handed to
 * RemoveCvdEnvironment as its callback, advances the state from each step's result. All mutable
 * state lives in RemoveCvdEnvironment, which also writes and reads the serialized string a stored
 * task resumes from.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.TaskSteps;
using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
using Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments;

namespace Ralsalia.Server.Common.BackRunner.Tasks.v3
{
    /// <summary>
    /// The string-based constructor below rebuilds an instance from the text that Serialize
    /// returns.
    /// </summary>
    [SerializableWorkTask(WorkTasks.RemoveCvdTask)]
    public class RemoveCvdWorkTask : WorkTaskV3Base
    {
        #region Types

        /// <summary>
        /// For backward compatibility with "v2" tasks
        /// </summary>
        public enum TaskState
        {
            Start,
            WaitForContainerDisconnect,
            AfterContainerDisconnect,
            NextCvd
        }
        #endregion

        # region Fields
        /// <summary>
        /// Holds every piece of per-task state; the State and TaskId overrides read and write
        /// through it, so nothing that must survive serialization is kept in this class's own
        /// fields.
        /// </summary>
        private readonly RemoveCvdEnvironment taskEnvironment;

        /// <summary>
        /// The four tables are static: the static constructor builds them once, all instances share
        /// them, and after that they are only read, through the fsm field that
        /// LoadAppropriateStateMachine sets.
        /// </summary>
        private static readonly IDictionary<BackRunner.TaskState, StateAndProgress> taskFsm = new Dictionary<BackRunner.TaskState, StateAndProgress>();
        private static readonly IDictionary<BackRunner.TaskState, StateAndProgress> changePathTaskFsm = new Dictionary<BackRunner.TaskState, StateAndProgress>();
        private static readonly IDictionary<BackRunner.TaskState, StateAndProgress> cancelPathTaskFsm = new Dictionary<BackRunner.TaskState, StateAndProgress>();
        private static readonly IDictionary<BackRunner.TaskState, StateAndProgress> failPathTaskFsm = new Dictionary<BackRunner.TaskState, StateAndProgress>();
        #endregion

        #region Static methods
        static RemoveCvdWorkTask()
        {
            CreateDefaultPathStateMachine();
            CreateChangePathStateMachine();
            CreateCancelPathStateMachine();
            CreateFailPathStateMachine();
        }

        /// <summary>
        /// Default order for one CVD is Starting, SaveCvdProperties, DisconnectDevice,
        /// WaitForDevicesDisconnected, RemoveDevice, ClearLayerAssignments, WaitForFlattening,
        /// MoveCvdToTempLocation, RemoveCvdTemporaryStorage, RemoveCvdFromDb, MoveToNextEntity,
        /// then Completed. Entries with IsDbVisible true carry the shown progress, which rises
        /// through 0, 5, 25 and 30, then from 30 to 65 while temporary storage is removed, and
        /// reaches 100 when done.
        /// </summary>
        private static void CreateDefaultPathStateMachine()
        {
            taskFsm.Add(BackRunner.TaskState.Starting, new StateAndProgress { NextState = BackRunner.TaskState.SaveCvdProperties, ProgressString = Ralsalia.Common.ManagementStrings.Starting(), EndProgress = 0, IsDbVisible = true });
            taskFsm.Add(BackRunner.TaskState.SaveCvdProperties, new StateAndProgress { NextState = BackRunner.TaskState.DisconnectDevice, IsDbVisible = false });
            taskFsm.Add(BackRunner.TaskState.DisconnectDevice, new StateAndProgress { NextState = BackRunner.TaskState.WaitForDevicesDisconnected, ProgressString = Ralsalia.Common.ManagementStrings.DisconnectDevicesForCvdX(), EndProgress = 5, IsDbVisible = true });
            taskFsm.Add(BackRunner.TaskState.WaitForDevicesDisconnected, new StateAndProgress { NextState = BackRunner.TaskState.RemoveDevice, ProgressString = Ralsalia.Common.ManagementStrings.WaitForDevicesDisconnection(), EndProgress = 25, IsDbVisible = true });
            taskFsm.Add(BackRunner.TaskState.RemoveDevice, new StateAndProgress { NextState = BackRunner.TaskState.ClearLayerAssignments, ProgressString = Ralsalia.Common.ManagementStrings.DeleteCVDFiles(), EndProgress = 30, IsDbVisible = true });
            taskFsm.Add(BackRunner.TaskState.ClearLayerAssignments, new StateAndProgress { NextState = BackRunner.TaskState.WaitForFlattening, IsDbVisible = false });
            taskFsm.Add(BackRunner.TaskState.WaitForFlattening, new StateAndProgress { NextState = BackRunner.TaskState.MoveCvdToTempLocation, IsDbVisible = false });
            taskFsm.Add(BackRunner.TaskState.MoveCvdToTempLocation, new StateAndProgress { NextState = BackRunner.TaskState.RemoveCvdTemporaryStorage, IsDbVisible = false });
            taskFsm.Add(BackRunner.TaskState.RemoveCvdTemporaryStorage, new StateAndProgress { NextState = BackRunner.TaskState.RemoveCvdFromDb, ProgressString = Ralsalia.Common.ManagementStrings.DeleteCVDFiles(), StartProgress = 30, EndProgress = 65, IsDbVisible = true });
            taskFsm.Add(BackRunner.TaskState.RemoveCvdFromDb, new StateAndProgress { NextState = BackRunner.TaskState.MoveToNextEntity, IsDbVisible = false });
            taskFsm.Add(BackRunner.TaskState.AbortCurrentAction, new StateAndProgress { NextState = BackRunner.TaskState.MoveToNextEntity, IsDbVisible = false });

            // In this table MoveToNextEntity goes straight to Completed; the change-path table is
            // the one that sends it to ChangeTaskExecutionPath instead.
            taskFsm.Add(BackRunner.TaskState.MoveToNextEntity, new StateAndProgress { NextState = BackRunner.TaskState.Completed, IsDbVisible = false });

            // Entry used after a path change: it restarts the per-CVD sequence at
            // SaveCvdProperties.
            taskFsm.Add(BackRunner.TaskState.ChangeTaskExecutionPath, new StateAndProgress { NextState = BackRunner.TaskState.SaveCvdProperties, IsDbVisible = false });

            // Completed maps to itself, so a further successful step leaves the task in its final
            // state.
            taskFsm.Add(BackRunner.TaskState.Completed, new StateAndProgress { NextState = BackRunner.TaskState.Completed, ProgressString = Ralsalia.Common.ManagementStrings.Done(), EndProgress = 100, IsDbVisible = true });
        }

        private static void CreateChangePathStateMachine()
        {
            // Holds only MoveToNextEntity, sending it to ChangeTaskExecutionPath with no progress
            // text and EndProgress -1; any other state looked up while this table is loaded makes
            // the dictionary indexer throw KeyNotFoundException.
            changePathTaskFsm.Add(BackRunner.TaskState.MoveToNextEntity, new StateAndProgress { NextState = BackRunner.TaskState.ChangeTaskExecutionPath, ProgressString = null, EndProgress = -1, IsDbVisible = false });
        }

        private static void CreateCancelPathStateMachine()
        {
            // Cancelling in any state before ClearLayerAssignments leads to RescueCvds. From
            // ClearLayerAssignments onward, the entries lead to RemoveCvdFromDb instead. For
            // example, cancelling during WaitForDevicesDisconnected gives RescueCvds, then
            // MoveToNextEntity, then CancelAction, then Canceled.
            cancelPathTaskFsm.Add(BackRunner.TaskState.Starting, new StateAndProgress { NextState = BackRunner.TaskState.RescueCvds, ProgressString = Ralsalia.Common.ManagementStrings.Starting(), EndProgress = 0, IsDbVisible = false });
            cancelPathTaskFsm.Add(BackRunner.TaskState.SaveCvdProperties, new StateAndProgress { NextState = BackRunner.TaskState.RescueCvds, IsDbVisible = false });
            cancelPathTaskFsm.Add(BackRunner.TaskState.DisconnectDevice, new StateAndProgress { NextState = BackRunner.TaskState.RescueCvds, ProgressString = Ralsalia.Common.ManagementStrings.DisconnectDevicesForCvdX(), EndProgress = 5, IsDbVisible = false });
            cancelPathTaskFsm.Add(BackRunner.TaskState.WaitForDevicesDisconnected, new StateAndProgress { NextState = BackRunner.TaskState.RescueCvds, ProgressString = Ralsalia.Common.ManagementStrings.WaitForDevicesDisconnection(), EndProgress = 25, IsDbVisible = false });
            cancelPathTaskFsm.Add(BackRunner.TaskState.RemoveDevice, new StateAndProgress { NextState = BackRunner.TaskState.RescueCvds, IsDbVisible = false });
            cancelPathTaskFsm.Add(BackRunner.TaskState.ClearLayerAssignments, new StateAndProgress { NextState = BackRunner.TaskState.RemoveCvdFromDb, IsDbVisible = false });
            cancelPathTaskFsm.Add(BackRunner.TaskState.WaitForFlattening, new StateAndProgress { NextState = BackRunner.TaskState.RemoveCvdFromDb, IsDbVisible = false });
            cancelPathTaskFsm.Add(BackRunner.TaskState.MoveCvdToTempLocation, new StateAndProgress { NextState = BackRunner.TaskState.RemoveCvdFromDb, IsDbVisible = false });
            cancelPathTaskFsm.Add(BackRunner.TaskState.RemoveCvdTemporaryStorage, new StateAndProgress { NextState = BackRunner.TaskState.RemoveCvdFromDb, ProgressString = Ralsalia.Common.ManagementStrings.DeleteCVDFiles(), StartProgress = 30, EndProgress = 65, IsDbVisible = false });
            cancelPathTaskFsm.Add(BackRunner.TaskState.RemoveCvdFromDb, new StateAndProgress { NextState = BackRunner.TaskState.MoveToNextEntity, IsDbVisible = false });

            cancelPathTaskFsm.Add(BackRunner.TaskState.MoveToNextEntity, new StateAndProgress { NextState = BackRunner.TaskState.CancelAction, IsDbVisible = false });

            cancelPathTaskFsm.Add(BackRunner.TaskState.RescueCvds, new StateAndProgress { NextState = BackRunner.TaskState.MoveToNextEntity, IsDbVisible = false });

            cancelPathTaskFsm.Add(BackRunner.TaskState.ChangeTaskExecutionPath, new StateAndProgress { NextState = BackRunner.TaskState.RescueCvds, IsDbVisible = false });

            // Only CancelAction and the end states are visible on this path, so the shown progress
            // goes to 80 and then 100.
            cancelPathTaskFsm.Add(BackRunner.TaskState.CancelAction, new StateAndProgress { NextState = BackRunner.TaskState.Canceled, ProgressString = Ralsalia.Common.ManagementStrings.CanceledByUser(), EndProgress = 80, IsDbVisible = true });

            cancelPathTaskFsm.Add(BackRunner.TaskState.Canceled, new StateAndProgress { NextState = BackRunner.TaskState.Canceled, ProgressString = Ralsalia.Common.ManagementStrings.Canceled(), EndProgress = 100, IsDbVisible = true });

            cancelPathTaskFsm.Add(BackRunner.TaskState.Completed, new StateAndProgress { NextState = BackRunner.TaskState.Completed, ProgressString = Ralsalia.Common.ManagementStrings.Done(), EndProgress = 100, IsDbVisible = true });
        }

        private static void CreateFailPathStateMachine()
        {
            // The failure path has just two entries: AbortCurrentAction leads to Failed, which
            // maps to itself.
            failPathTaskFsm.Add(BackRunner.TaskState.AbortCurrentAction, new StateAndProgress { NextState = BackRunner.TaskState.Failed, ProgressString = null, EndProgress = -1, IsDbVisible = false });

            failPathTaskFsm.Add(BackRunner.TaskState.Failed, new StateAndProgress { NextState = BackRunner.TaskState.Failed, ProgressString = Ralsalia.Common.ManagementStrings.Failed(), EndProgress = 100, IsDbVisible = true });
        }
        #endregion

        #region c'tors
        
        /// <summary>
        /// Creates a new task. The initial state (first CVD, zero progress, default path, Starting)
        /// is serialized and fed back through Deserialize, so a new task fills the environment the
        /// same way a reloaded one does. cvdIds is copied to an array once, and a null sequence
        /// makes ToArray throw ArgumentNullException.
        /// </summary>
        public RemoveCvdWorkTask(IEnumerable<PvdId> cvdIds, TaskId taskId, Ralsalia.Server.Common.Environments.IServerCommonEnvironment serverCommonEnvironment)
            : base(serverCommonEnvironment)
        {
            // No volume mounter is passed here, unlike in the string-based constructor.
            taskEnvironment = new RemoveCvdEnvironment(serverCommonEnvironment, null, RunStateMachine);

            RemoveCvdSerializableState serializableState = new RemoveCvdSerializableState
            {
                currCvdIndex = 0,
                currCvdProgress = 0,
                currCvdSize = 0,
                cvdIds = cvdIds.ToArray(),
                executionPath = MoveStateCode.MoveDefaultPath,
                state = BackRunner.TaskState.Starting,
                taskId = taskId
            };

            taskEnvironment.Deserialize(serializableState.Serialize());
            TaskID = taskId;
        }

        /// <summary>
        /// Rebuilds a task from a string produced by Serialize; TaskBound is copied into the
        /// environment before Deserialize reads the data.
        /// </summary>
        public RemoveCvdWorkTask(ITaskEnvironment env, String data)
            : base(env.ServerCommonEnvironment)
        {
            PrepareDiskActivityTaskEnvironment();

            taskEnvironment = new RemoveCvdEnvironment(env.ServerCommonEnvironment, env.VolumeMounter, RunStateMachine);
            taskEnvironment.TaskBound = TaskBound;
            Deserialize(data);

            CreateAndSetCustomProgressFormater();
        }

        private void CreateAndSetCustomProgressFormater()
        {
            progressFormater = taskEnvironment.ProgressFormater;
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Selects the table matching the environment's execution path; an unrecognized path leaves
        /// fsm as it was.
        /// </summary>
        protected override void LoadAppropriateStateMachine()
        {
            if (taskEnvironment.ExecutionPath == MoveStateCode.MoveDefaultPath)
            {
                fsm = taskFsm;
            }
            else if (taskEnvironment.ExecutionPath == MoveStateCode.MoveNextEntityPath)
            {
                fsm = changePathTaskFsm;
            }
            else if (taskEnvironment.ExecutionPath == MoveStateCode.MoveCancelPath)
            {
                fsm = cancelPathTaskFsm;
            }
            else if (taskEnvironment.ExecutionPath == MoveStateCode.MoveFailurePath)
            {
                fsm = failPathTaskFsm;
            }
        }

        [PublicForTestPurposes]
        public override void RunStateMachine(StepExecutionResult result, Exception e)
        {
            base.RunStateMachine(result, e);

            // On the cancel path every result, including errors, advances the state, so a
            // cancelled task keeps moving toward Canceled even when steps fail.
            if (IsCanceled())
            {
                taskEnvironment.State = fsm[State].NextState;
                return;
            }

            switch (result)
            {
                // Both error kinds switch the environment to the failure path without changing
                // State here.
                case StepExecutionResult.ExecutionHandleableError:
                case StepExecutionResult.ExecutionStopOnError:
                    taskEnvironment.ChangePathExecutionToFailure();
                    break;

                case StepExecutionResult.ExecutionSuccess:
                    // Looks up the current state in the loaded table; a state missing from that
                    // table throws KeyNotFoundException.
                    taskEnvironment.State = fsm[State].NextState;
                    break;

                // State is left unchanged, so the next GetStep builds a step for the same state
                // again.
                case StepExecutionResult.ExecutionYield:
                case StepExecutionResult.ExecutionRetryOnError:
                    break;
            }
        }

        /// <summary>
        /// The environment writes the whole state, so this string is exactly what the second
        /// constructor reads back.
        /// </summary>
        public override string Serialize()
        {
            return taskEnvironment.Serialize();
        }

        private void Deserialize(string data)
        {
            taskEnvironment.Deserialize(data);
        }
        #endregion


        #region Work task overrides

        public override TaskId TaskId
        {
            get { return taskEnvironment.TaskId; }
        }

        public override BackRunner.TaskState State
        {
            get
            {
                return taskEnvironment.State;
            }
            protected set
            {
                taskEnvironment.State = value;
            }
        }

        /// <summary>
        /// Maps each state to one factory method, and several states share a step type; any state
        /// not listed ends in TaskFatalException.
        /// </summary>
        public override ITaskStep GetStep()
        {
            switch (State)
            {
                case BackRunner.TaskState.Starting:
                case BackRunner.TaskState.AbortCurrentAction:
                    return stepFactory.CreateEmptyStateStep(taskEnvironment);

                case BackRunner.TaskState.SaveCvdProperties:
                case BackRunner.TaskState.MoveToNextEntity:
                case BackRunner.TaskState.ChangeTaskExecutionPath:
                case BackRunner.TaskState.CancelAction:
                case BackRunner.TaskState.ClearLayerAssignments:
                    return stepFactory.CreateRunCustomStep(taskEnvironment);

                case BackRunner.TaskState.RemoveCvdFromDb:
                    return stepFactory.CreateRemoveCvdFromDbStep(taskEnvironment);

                case BackRunner.TaskState.RemoveDevice:
                case BackRunner.TaskState.DisconnectDevice:
                    return stepFactory.CreateStatelessDeviceOperationsStep(taskEnvironment);

                case BackRunner.TaskState.RemoveCvdTemporaryStorage:
                case BackRunner.TaskState.MoveCvdToTempLocation:
                    return stepFactory.CreateDiskScannerStep(taskEnvironment);

                case BackRunner.TaskState.WaitForDevicesDisconnected:
                    return stepFactory.CreateWaitForContainersDisconnectedStep(taskEnvironment);

                case BackRunner.TaskState.WaitForFlattening:
                    return stepFactory.CreateWaitForNoTasksRunningStep(taskEnvironment);

                case BackRunner.TaskState.Completed:
                case BackRunner.TaskState.Canceled:
                case BackRunner.TaskState.Failed:
                    return stepFactory.CreateFinalStep(taskEnvironment);

                case BackRunner.TaskState.RescueCvds:
                    // RescueCvds has no dedicated factory method and goes through the generic
                    // CreateTaskStep, keyed by state.
                    return stepFactory.CreateTaskStep<RemoveCvdEnvironment>(State, taskEnvironment);
            }

            throw new TaskFatalException(string.Format("State {0} is unsupported", State));
        }

        /// <summary>
        /// Cancels synchronously: with an unbounded task bound, the state is moved onto the cancel
        /// path and RunTask is called directly with a fresh QueueStatus, all before the base cancel
        /// runs.
        /// </summary>
        public override void CancelTask()
        {   
            // Operate in a "transactional" manner
            taskEnvironment.TaskBound = new UnboundedTaskBound();

            MoveToNextStateOnCancel();
            RunTask(new QueueStatus());

            base.CancelTask();
        }
        
        /// <summary>
        /// Marks the environment cancelled, switches it to the cancel path, reloads fsm and then
        /// steps past the current state. For example, RemoveDevice moves to RescueCvds, and
        /// RemoveCvdTemporaryStorage moves to RemoveCvdFromDb. In MoveToNextEntity the state is
        /// kept, so that step runs and RunStateMachine then moves the task to CancelAction.
        /// </summary>
        private void MoveToNextStateOnCancel()
        {
            taskEnvironment.Cancelled = true;
            taskEnvironment.ChangePathExecutionToCancel();

            LoadAppropriateStateMachine();

            if (State != BackRunner.TaskState.MoveToNextEntity)
            {
                taskEnvironment.State = fsm[State].NextState;
            }
        }

        /// <summary>
        /// Decided by the execution path alone, not by the Cancelled flag, so a later switch to the
        /// failure path makes this return false.
        /// </summary>
        public override bool IsCanceled()
        {
            return taskEnvironment.ExecutionPath == MoveStateCode.MoveCancelPath;
        }

        /// <summary>
        /// Called when a run starts; hands the queue status and this task's WorkQueueId to the
        /// environment.
        /// </summary>
        protected override void OnStartRunTask(IQueueStatus queueStatus)
        {
            taskEnvironment.QueueStatus = queueStatus;
            taskEnvironment.serializedId = WorkQueueId;
        }
        
        /// <summary>
        /// Any exception reported from a run puts the task on the failure path, just as an error
        /// result does in RunStateMachine.
        /// </summary>
        protected override void OnReportFailureRunTask(Exception e)
        {
            taskEnvironment.ChangePathExecutionToFailure();
        }
        #endregion
    }
}
