/*
 * Runs a rebase work task as a table-driven state machine whose current state lives in a
 * BiLessRebaseEnvironment, which also supplies an original CVD environment and a reference CVD
 * environment. Three static transition tables are built once. One is a normal path. The other two
 * are cancel and failure paths that share one builder and differ only in their final state and
 * progress text. GetStep turns the current State into a step from stepFactory, and RunStateMachine
 * moves State to the NextState of the table held in fsm, which LoadAppropriateStateMachine picks
 * from the environment's ExecutionPath. Cancellation and failure work only by switching
 * ExecutionPath, which changes the table LoadAppropriateStateMachine selects.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner;
using Ralsalia.Server.Common.BackRunner.Tasks;
using Ralsalia.Server.Common.BackRunner.TaskSteps;

namespace Ralsalia.Server.Common.Management.Server.BackRunner.v3
{
    /// <summary>
    /// The BiLessRebase WorkType
    /// </summary>
    [SerializableWorkTask(WorkTasks.BiLessRebaseTask)]
    public class BiLessRebaseWorkTask : WorkTaskV3Base
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(BiLessRebaseWorkTask));
        /// <summary>
        /// Holds all of the task's data: State, TaskId, ExecutionPath and both CVD environments.
        /// Serialize and Deserialize go through it alone, so data kept anywhere else in this class
        /// is not part of the serialized form.
        /// </summary>
        [PublicForTestPurposes]
        public readonly BiLessRebaseEnvironment taskEnvironment;

        /// <summary>
        /// Normal-path transitions keyed by the state just finished. Each entry gives the next
        /// state plus the progress text, EndProgress and IsDbVisible for that state. The table is
        /// static, shared by every instance, filled once in the static constructor and only read by
        /// the code here afterward.
        /// </summary>
        private static readonly IDictionary<TaskState, StateAndProgress> fsmOnNormalPath = new Dictionary<TaskState, StateAndProgress>();
        /// <summary>
        /// Cancel-path table, filled by BuildErrorHandlingPathFsm with Canceled as its final state.
        /// </summary>
        private static readonly IDictionary<TaskState, StateAndProgress> fsmOnCancel = new Dictionary<TaskState, StateAndProgress>();
        /// <summary>
        /// Failure-path table, the same shape as the cancel table but ending in Failed.
        /// </summary>
        private static readonly IDictionary<TaskState, StateAndProgress> fsmOnFailure = new Dictionary<TaskState, StateAndProgress>();

        static BiLessRebaseWorkTask()
        {
            // All three tables are filled before any instance exists. Dictionary.Add throws
            // ArgumentException on a duplicate key, so each state may appear only once per table.
            BuildOriginalCvdPathFsm();
            BuildCancelPathFsm();
            BuildFailurePathFsm();
        }

        /// <summary>
        /// Chains the normal path. The states up to RestoreDevicesState are DB-visible and their
        /// EndProgress rises from 0 to 100. The cleanup states after it have null text, EndProgress
        /// -1 and IsDbVisible false.
        /// </summary>
        private static void BuildOriginalCvdPathFsm()
        {
            // Starting does no work in GetStep (an empty step) and leads straight to
            // SaveCvdProperties with progress 0.
            fsmOnNormalPath.Add(TaskState.Starting, new StateAndProgress
            {
                NextState = TaskState.SaveCvdProperties,
                ProgressString = ManagementStrings.Starting(),
                EndProgress = 0,
                IsDbVisible = true
            });
            fsmOnNormalPath.Add(TaskState.SaveCvdProperties, new StateAndProgress
            {
                NextState = TaskState.CreateReferenceCvd,
                ProgressString = ManagementStrings.PrepareToRestore(),
                EndProgress = 5,
                IsDbVisible = true
            });

            // The reference CVD is created, attached and uploaded before any device is suspended.
            // The upload wait takes the largest progress jump on this path, from 20 to 35.
            fsmOnNormalPath.Add(TaskState.CreateReferenceCvd, new StateAndProgress
            {
                NextState = TaskState.AttachCvdToWorkTask,
                ProgressString = ManagementStrings.PrepareToRestore(),
                EndProgress = 10,
                IsDbVisible = true
            });

            fsmOnNormalPath.Add(TaskState.AttachCvdToWorkTask, new StateAndProgress
            {
                NextState = TaskState.PrepareForRefCvdUpload,
                ProgressString = ManagementStrings.PrepareToRestore(),
                EndProgress = 15,
                IsDbVisible = true
            });

            fsmOnNormalPath.Add(TaskState.PrepareForRefCvdUpload, new StateAndProgress
            {
                NextState = TaskState.WaitForRefCvdUpload,
                ProgressString = ManagementStrings.PrepareToRestore(),
                EndProgress = 20,
                IsDbVisible = true
            });

            fsmOnNormalPath.Add(TaskState.WaitForRefCvdUpload, new StateAndProgress
            {
                NextState = TaskState.SuspendDevices,
                ProgressString = ManagementStrings.PrepareToRestore(),
                EndProgress = 35,
                IsDbVisible = true
            });

            // The reference CVD's devices are suspended and awaited first. The "Old" states that
            // follow do the same for the original CVD, because GetStep maps them to
            // originalCvdEnvironment.
            fsmOnNormalPath.Add(TaskState.SuspendDevices, new StateAndProgress
            {
                NextState = TaskState.WaitForDevicesDisconnected,
                ProgressString = ManagementStrings.PrepareToRestore(),
                EndProgress = 40,
                IsDbVisible = true
            });
            fsmOnNormalPath.Add(TaskState.WaitForDevicesDisconnected, new StateAndProgress
            {
                NextState = TaskState.SuspendOldDevices,
                ProgressString = ManagementStrings.PrepareToRestore(),
                EndProgress = 45,
                IsDbVisible = true
            });

            fsmOnNormalPath.Add(TaskState.SuspendOldDevices, new StateAndProgress
            {
                NextState = TaskState.WaitForOldDevicesDisconnected,
                ProgressString = ManagementStrings.PrepareToRestore(),
                EndProgress = 50,
                IsDbVisible = true
            });

            fsmOnNormalPath.Add(TaskState.WaitForOldDevicesDisconnected, new StateAndProgress
            {
                NextState = TaskState.Flatten,
                ProgressString = ManagementStrings.Restore(),
                EndProgress = 55,
                IsDbVisible = true
            });

            // Flatten, CreateBi and CaptureBi all run against the reference CVD in GetStep. They
            // start only after both device sets have been waited on to disconnect.
            fsmOnNormalPath.Add(TaskState.Flatten, new StateAndProgress
            {
                NextState = TaskState.CreateBi,
                ProgressString = ManagementStrings.PrepareToRestore(),
                EndProgress = 60,
                IsDbVisible = true
            });

            fsmOnNormalPath.Add(TaskState.CreateBi, new StateAndProgress
            {
                NextState = TaskState.CaptureBi,
                ProgressString = ManagementStrings.PrepareToRestore(),
                EndProgress = 65,
                IsDbVisible = true
            });

            fsmOnNormalPath.Add(TaskState.CaptureBi, new StateAndProgress
            {
                NextState = TaskState.DisconnectDevice,
                ProgressString = ManagementStrings.PrepareToRestore(),
                EndProgress = 70,
                IsDbVisible = true
            });

            // DisconnectDevice, AssignDevice and SetActionsOnCvd act on the original CVD.
            fsmOnNormalPath.Add(TaskState.DisconnectDevice, new StateAndProgress
            {
                NextState = TaskState.AssignDevice,
                ProgressString = ManagementStrings.Restore(),
                EndProgress = 75,
                IsDbVisible = true
            });

            fsmOnNormalPath.Add(TaskState.AssignDevice, new StateAndProgress
            {
                NextState = TaskState.SetActionsOnCvd,
                ProgressString = ManagementStrings.Restore(),
                EndProgress = 80,
                IsDbVisible = true
            });

            fsmOnNormalPath.Add(TaskState.SetActionsOnCvd, new StateAndProgress
            {
                NextState = TaskState.RestoreDevicesState,
                ProgressString = ManagementStrings.Restore(),
                EndProgress = 85,
                IsDbVisible = true
            });

            // RestoreDevicesState is the last DB-visible state. Its EndProgress of 100 with Done
            // text is reached even though more states follow.
            fsmOnNormalPath.Add(TaskState.RestoreDevicesState, new StateAndProgress
            {
                NextState = TaskState.PrepareForCvdUpload,
                ProgressString = ManagementStrings.Done(),
                EndProgress = 100,
                IsDbVisible = true
            });

            // From here on, the original CVD is uploaded, then the base image is moved, removed
            // from disk and removed from the DB. After that the reference CVD goes through the
            // same three steps.
            fsmOnNormalPath.Add(TaskState.PrepareForCvdUpload, new StateAndProgress
            {
                NextState = TaskState.WaitForCvdUpload,
                ProgressString = null,
                EndProgress = -1,
                IsDbVisible = false
            });

            fsmOnNormalPath.Add(TaskState.WaitForCvdUpload, new StateAndProgress
            {
                NextState = TaskState.MoveBiToTempLocation,
                ProgressString = null,
                EndProgress = -1,
                IsDbVisible = false
            });

            fsmOnNormalPath.Add(TaskState.MoveBiToTempLocation, new StateAndProgress
            {
                NextState = TaskState.RemoveBiFromDisk,
                ProgressString = null,
                EndProgress = -1,
                IsDbVisible = false
            });

            fsmOnNormalPath.Add(TaskState.RemoveBiFromDisk, new StateAndProgress
            {
                NextState = TaskState.RemoveBiFromDb,
                ProgressString = null,
                EndProgress = -1,
                IsDbVisible = false
            });

            fsmOnNormalPath.Add(TaskState.RemoveBiFromDb, new StateAndProgress
            {
                NextState = TaskState.MoveCvdToTempLocation,
                ProgressString = null,
                EndProgress = -1,
                IsDbVisible = false
            });

            fsmOnNormalPath.Add(TaskState.MoveCvdToTempLocation, new StateAndProgress
            {
                NextState = TaskState.RemoveCvdFromDisk,
                ProgressString = null,
                EndProgress = -1,
                IsDbVisible = false
            });

            fsmOnNormalPath.Add(TaskState.RemoveCvdFromDisk, new StateAndProgress
            {
                NextState = TaskState.RemoveCvdFromDb,
                ProgressString = null,
                EndProgress = -1,
                IsDbVisible = false
            });

            fsmOnNormalPath.Add(TaskState.RemoveCvdFromDb, new StateAndProgress
            {
                NextState = TaskState.Completed,
                ProgressString = null,
                EndProgress = -1,
                IsDbVisible = false
            });

            // Completed points to itself, so a further successful transition leaves the state
            // unchanged.
            fsmOnNormalPath.Add(TaskState.Completed, new StateAndProgress
            {
                NextState = TaskState.Completed,
                ProgressString = null,
                EndProgress = -1,
                IsDbVisible = false
            });
        }

        /// <summary>
        /// Fills one rollback table. The same code serves both cancel and failure. Each key is the
        /// state the task was in when it left the normal path, and each value is the first undo
        /// step needed from there; the undo steps then chain among themselves to finalState.
        /// Example: leaving in CreateBi goes through RestoreOldDevicesState, RestoreDevicesState,
        /// MoveCvdToTempLocation, DisconnectContainersOnCancel, RemoveCvdFromDb and finalState,
        /// with EndProgress 45, 51, 85, 88, 94, 97 and 100. progressString labels every entry
        /// except finalState's, which gets finalProgressString.
        /// </summary>
        private static void BuildErrorHandlingPathFsm(IDictionary<TaskState, StateAndProgress> fsmOnErrorPath, TaskState finalState, string progressString, string finalProgressString)
        {
            // The first three states, Starting, SaveCvdProperties and CreateReferenceCvd, jump
            // straight to finalState with no undo step.
            fsmOnErrorPath.Add(TaskState.Starting, new StateAndProgress
            {
                NextState = finalState,
                ProgressString = progressString,
                EndProgress = 0,
                IsDbVisible = true
            });
            fsmOnErrorPath.Add(TaskState.SaveCvdProperties, new StateAndProgress
            {
                NextState = finalState,
                ProgressString = progressString,
                EndProgress = 3,
                IsDbVisible = true
            });

            fsmOnErrorPath.Add(TaskState.CreateReferenceCvd, new StateAndProgress
            {
                NextState = finalState,
                ProgressString = progressString,
                EndProgress = 7,
                IsDbVisible = true
            });

            // From AttachCvdToWorkTask to SuspendDevices, rollback starts by moving the reference
            // CVD away and then follows the common tail below.
            fsmOnErrorPath.Add(TaskState.AttachCvdToWorkTask, new StateAndProgress
            {
                NextState = TaskState.MoveCvdToTempLocation,
                ProgressString = progressString,
                EndProgress = 10,
                IsDbVisible = true
            });
            fsmOnErrorPath.Add(TaskState.PrepareForRefCvdUpload, new StateAndProgress
            {
                NextState = TaskState.MoveCvdToTempLocation,
                ProgressString = progressString,
                EndProgress = 23,
                IsDbVisible = true
            });

            fsmOnErrorPath.Add(TaskState.WaitForRefCvdUpload, new StateAndProgress
            {
                NextState = TaskState.MoveCvdToTempLocation,
                ProgressString = progressString,
                EndProgress = 26,
                IsDbVisible = true
            });

            fsmOnErrorPath.Add(TaskState.SuspendDevices, new StateAndProgress
            {
                NextState = TaskState.MoveCvdToTempLocation,
                ProgressString = progressString,
                EndProgress = 29,
                IsDbVisible = true
            });

            // WaitForDevicesDisconnected and SuspendOldDevices begin rollback at
            // RestoreDevicesState, which restores the reference CVD's container mode before the
            // reference CVD is removed.
            fsmOnErrorPath.Add(TaskState.WaitForDevicesDisconnected, new StateAndProgress
            {
                NextState = TaskState.RestoreDevicesState,
                ProgressString = progressString,
                EndProgress = 32,
                IsDbVisible = true
            });

            fsmOnErrorPath.Add(TaskState.SuspendOldDevices, new StateAndProgress
            {
                NextState = TaskState.RestoreDevicesState,
                ProgressString = progressString,
                EndProgress = 35,
                IsDbVisible = true
            });

            // From WaitForOldDevicesDisconnected to CaptureBi, the original CVD's container mode
            // is restored first, then the reference CVD's through RestoreDevicesState.
            fsmOnErrorPath.Add(TaskState.WaitForOldDevicesDisconnected, new StateAndProgress
            {
                NextState = TaskState.RestoreOldDevicesState,
                ProgressString = progressString,
                EndProgress = 38,
                IsDbVisible = true
            });

            fsmOnErrorPath.Add(TaskState.Flatten, new StateAndProgress
            {
                NextState = TaskState.RestoreOldDevicesState,
                ProgressString = progressString,
                EndProgress = 42,
                IsDbVisible = true
            });
            fsmOnErrorPath.Add(TaskState.CreateBi, new StateAndProgress
            {
                NextState = TaskState.RestoreOldDevicesState,
                ProgressString = progressString,
                EndProgress = 45,
                IsDbVisible = true
            });

            fsmOnErrorPath.Add(TaskState.CaptureBi, new StateAndProgress
            {
                NextState = TaskState.RestoreOldDevicesState,
                ProgressString = progressString,
                EndProgress = 48,
                IsDbVisible = true
            });

            // RestoreOldDevicesState is a key only in the rollback tables. It is reached from the
            // four states above and from RemoveBiFromDb.
            fsmOnErrorPath.Add(TaskState.RestoreOldDevicesState, new StateAndProgress
            {
                NextState = TaskState.RestoreDevicesState,
                ProgressString = progressString,
                EndProgress = 51,
                IsDbVisible = true
            });

            // From DisconnectDevice through WaitForCvdUpload, rollback begins at
            // MoveBiToTempLocation. Example: leaving in WaitForCvdUpload (70) goes to
            // MoveBiToTempLocation (73), RemoveBiFromDb (81), RestoreOldDevicesState (51),
            // RestoreDevicesState (85) and then the common tail, so progress drops back to 51 on
            // the way.
            fsmOnErrorPath.Add(TaskState.DisconnectDevice, new StateAndProgress
            {
                NextState = TaskState.MoveBiToTempLocation,
                ProgressString = progressString,
                EndProgress = 55,
                IsDbVisible = true
            });

            fsmOnErrorPath.Add(TaskState.SetActionsOnCvd, new StateAndProgress
            {
                NextState = TaskState.MoveBiToTempLocation,
                ProgressString = progressString,
                EndProgress = 58,
                IsDbVisible = true
            });

            fsmOnErrorPath.Add(TaskState.AssignDevice, new StateAndProgress
            {
                NextState = TaskState.MoveBiToTempLocation,
                ProgressString = progressString,
                EndProgress = 62,
                IsDbVisible = true
            });

            fsmOnErrorPath.Add(TaskState.PrepareForCvdUpload, new StateAndProgress
            {
                NextState = TaskState.MoveBiToTempLocation,
                ProgressString = progressString,
                EndProgress = 66,
                IsDbVisible = true
            });

            fsmOnErrorPath.Add(TaskState.WaitForCvdUpload, new StateAndProgress
            {
                NextState = TaskState.MoveBiToTempLocation,
                ProgressString = progressString,
                EndProgress = 70,
                IsDbVisible = true
            });

            // MoveBiToTempLocation leads to RemoveBiFromDb, which passes over RemoveBiFromDisk.
            fsmOnErrorPath.Add(TaskState.MoveBiToTempLocation, new StateAndProgress
            {
                NextState = TaskState.RemoveBiFromDb,
                ProgressString = progressString,
                EndProgress = 73,
                IsDbVisible = true
            });

            // RemoveBiFromDisk is reached here only as a key, when the task was already in that
            // state as it left the normal path.
            fsmOnErrorPath.Add(TaskState.RemoveBiFromDisk, new StateAndProgress
            {
                NextState = TaskState.RemoveBiFromDb,
                ProgressString = progressString,
                EndProgress = 77,
                IsDbVisible = true
            });

            fsmOnErrorPath.Add(TaskState.RemoveBiFromDb, new StateAndProgress
            {
                NextState = TaskState.RestoreOldDevicesState,
                ProgressString = progressString,
                EndProgress = 81,
                IsDbVisible = true
            });

            // This is the common tail shared by every rollback from AttachCvdToWorkTask onward.
            // The reference CVD is moved, its containers are disconnected, and it is removed from
            // the DB before finalState.
            fsmOnErrorPath.Add(TaskState.RestoreDevicesState, new StateAndProgress
            {
                NextState = TaskState.MoveCvdToTempLocation,
                ProgressString = progressString,
                EndProgress = 85,
                IsDbVisible = true
            });

            fsmOnErrorPath.Add(TaskState.MoveCvdToTempLocation, new StateAndProgress
            {
                NextState = TaskState.DisconnectContainersOnCancel,
                ProgressString = progressString,
                EndProgress = 88,
                IsDbVisible = true
            });

            fsmOnErrorPath.Add(TaskState.RemoveCvdFromDisk, new StateAndProgress
            {
                NextState = TaskState.DisconnectContainersOnCancel,
                ProgressString = progressString,
                EndProgress = 91,
                IsDbVisible = true
            });

            // DisconnectContainersOnCancel exists only in the rollback tables. GetStep runs it as
            // a stateless device step on the reference CVD.
            fsmOnErrorPath.Add(TaskState.DisconnectContainersOnCancel, new StateAndProgress
            {
                NextState = TaskState.RemoveCvdFromDb,
                ProgressString = progressString,
                EndProgress = 94,
                IsDbVisible = true
            });

            fsmOnErrorPath.Add(TaskState.RemoveCvdFromDb, new StateAndProgress
            {
                NextState = finalState,
                ProgressString = progressString,
                EndProgress = 97,
                IsDbVisible = true
            });

            // finalState maps to itself, so further transitions leave a canceled or failed task
            // where it is.
            fsmOnErrorPath.Add(finalState, new StateAndProgress
            {
                NextState = finalState,
                ProgressString = finalProgressString,
                EndProgress = 100,
                IsDbVisible = true
            });
        }

        private static void BuildCancelPathFsm()
        {
            // Cancel rollback shows Canceling while in progress and Canceled at the end.
            BuildErrorHandlingPathFsm(fsmOnCancel,
                                      TaskState.Canceled,
                                      ManagementStrings.Canceling(),
                                      ManagementStrings.Canceled()
                );
        }

        private static void BuildFailurePathFsm()
        {
            // Failure rollback shows Failing while in progress and Failed at the end.
            BuildErrorHandlingPathFsm(fsmOnFailure,
                                      TaskState.Failed,
                                      ManagementStrings.Failing(),
                                      ManagementStrings.Failed()
                );
        }

        /// <summary>
        /// Ctor for the class
        /// </summary>
        /// <param name="env">The environment for the execution</param>
        /// <param name="data">The data in the serialized form</param>
        public BiLessRebaseWorkTask(ITaskEnvironment env, string data)
            : base(env.ServerCommonEnvironment)
        {
            PrepareDiskActivityTaskEnvironment();
            // The environment receives RunStateMachine as a callback, which lets it drive
            // transitions. It also receives taskBound as it is at this point.
            taskEnvironment = new BiLessRebaseEnvironment(ServerCommonEnvironment, RunStateMachine, taskBound);

            // This has to follow the line above, because it writes the serialized data into the
            // environment just created.
            Deserialize(data);
        }


        /// <summary>
        /// safe method to check if need to cancel the work
        /// </summary>
        /// <returns>true if need to cancel else false</returns>
        public override bool IsCanceled()
        {
            // Only the cancel path counts here; a task on the failure path reports false.
            return taskEnvironment.ExecutionPath == MoveStateCode.MoveCancelPath;
        }

        /// <summary>
        /// Handle specific operation to the extended class
        /// </summary>
        /// <param name="queueStatus">The status of the running queue</param>
        protected override void OnStartRunTask(IQueueStatus queueStatus)
        {
            // The queue id and status are handed to the environment every time a run starts.
            taskEnvironment.SetWorkTaskId(WorkQueueId);
            taskEnvironment.SetQueueStatus(queueStatus);
        }

        /// <summary>
        /// Handler for reporting that run failed. 
        /// This method is vital to report the state of the CVD where the task has met with a bug. 
        /// </summary>
        /// <param name="e">Thrown exception which was never assigned into the RunTask() and escalated all the way up</param>
        protected override void OnReportFailureRunTask(Exception e)
        {
            try
            {
                if (ExceptionUtils.IsExceptionFatal(e))
                {
                    throw e;
                }
                logger.Error("Fatal exception when running BiLessRebase task, trying to resume devices.", e);
                // The critical event carries the original CVD's id as its "CVD" argument.
                ServerCommonEnvironment.EventLogger.ReportAndLogEvent(EventSeverity.Critical,
                                                                      ServerEventMajorCode.RESTORE_CVD_FAILED,
                                                                      ServerEventMinorCode.TASK_INCOMPLETE,
                                                                      e,
                                                                      new[] { "CVD", taskEnvironment.GetOriginalCvdEnvironment().CvdId.ToString() });
            }
            catch
            {
                // The reporting problem is logged and not rethrown, so AbortTaskOnFailure below
                // still runs.
                logger.Error("BiLessRebase task failed to report event.", e);
            }

            // Runs after the try block whatever its outcome, so a task whose exception reached
            // this handler switches to the failure table and can roll back.
            AbortTaskOnFailure();
        }

        private void AbortTaskOnFailure()
        {
            // Changes only ExecutionPath and leaves State as it is. The failure table's entry for
            // the current state then picks the first rollback step.
            taskEnvironment.ExecutionPath = MoveStateCode.MoveFailurePath;
        }


        /// <summary>
        /// Call the deserialization method out of the environment to the worktask
        /// </summary>
        /// <param name="data">The serialized form of the object</param>
        private void Deserialize(string data)
        {
            taskEnvironment.Deserialize(data);
        }

        /// <summary>
        /// Serialize itself and return string representation
        /// </summary>
        /// <returns></returns>
        public override string Serialize()
        {
            // The result is the environment's serialized form alone; the work task adds nothing to
            // it.
            return taskEnvironment.Serialize();
        }

        public override TaskId TaskId
        {
            get
            {
                return taskEnvironment.TaskId;
            }
        }

        /// <summary>
        /// The state of the task. This state centralize all the other state out of the system
        /// All the other state will move this state only
        /// </summary>
        public override TaskState State
        {
            get
            {
                return taskEnvironment.State;
            }
            protected set
            {
                // Writes go to the environment, so every state change becomes part of the
                // serialized form.
                taskEnvironment.State = value;
            }
        }

        public override ITaskStep GetStep()
        {
            // Both environments are fetched on every call, even though each step uses only one of
            // them.
            var originalCvdEnvironment = taskEnvironment.GetOriginalCvdEnvironment();
            var refCvdEnvironment = taskEnvironment.GeTempRefCvdEnvironment();
            // Each state maps to exactly one step. Suspend, wait and restore steps come in pairs:
            // the plain state uses the reference CVD and the "Old" state uses the original CVD.
            switch (State)
            {
                case TaskState.Starting:
                    return stepFactory.CreateEmptyStateStep(originalCvdEnvironment);
                case TaskState.SaveCvdProperties:
                    return stepFactory.CreateExtractCvdPropertiesStep(originalCvdEnvironment);
                case TaskState.CreateReferenceCvd:
                    return stepFactory.CreateCreateTempRefCvdStep(refCvdEnvironment);
                case TaskState.AttachCvdToWorkTask:
                    return stepFactory.CreateAttachCvdToWorkTaskStep(refCvdEnvironment);
                case TaskState.PrepareForRefCvdUpload:
                    return stepFactory.CreatePrepareCvdForUploadStep(refCvdEnvironment);
                case TaskState.WaitForRefCvdUpload:
                    return stepFactory.CreateWaitForCvdToUploadStep(refCvdEnvironment);
                case TaskState.SuspendDevices:
                    return stepFactory.CreateSuspendContainersStep(refCvdEnvironment);
                case TaskState.WaitForDevicesDisconnected:
                    return stepFactory.CreateWaitForContainersDisconnectedStep(refCvdEnvironment);
                case TaskState.SuspendOldDevices:
                    return stepFactory.CreateSuspendContainersStep(originalCvdEnvironment);
                case TaskState.WaitForOldDevicesDisconnected:
                    return stepFactory.CreateWaitForContainersDisconnectedStep(originalCvdEnvironment);
                case TaskState.Flatten:
                    // The disk scanner step is generic, and the environment's ScannerCreator picks
                    // the scanner it uses. That property is reassigned just before each such step
                    // is built, so the last assignment wins.
                    refCvdEnvironment.ScannerCreator = refCvdEnvironment.CreateFlattenScanner;
                    return stepFactory.CreateDiskScannerStep(refCvdEnvironment);
                case TaskState.CreateBi:
                    return stepFactory.CreateCreateBaseImageStep(refCvdEnvironment);
                case TaskState.CaptureBi:
                    return stepFactory.CreateCaptureLayerFromRefCvdStep(refCvdEnvironment);
                case TaskState.DisconnectDevice:
                    return stepFactory.CreateStatelessDeviceOperationsStep(originalCvdEnvironment);
                case TaskState.AssignDevice:
                    return stepFactory.CreateAssignDeviceStep(originalCvdEnvironment);
                case TaskState.SetActionsOnCvd:
                    return stepFactory.CreateSetActionsOnCvdStep(originalCvdEnvironment);
                case TaskState.RestoreDevicesState:
                    return stepFactory.CreateRestoreContainersModeStep(refCvdEnvironment);
                case TaskState.RestoreOldDevicesState:
                    return stepFactory.CreateRestoreContainersModeStep(originalCvdEnvironment);
                case TaskState.PrepareForCvdUpload:
                    return stepFactory.CreatePrepareCvdForUploadStep(originalCvdEnvironment);
                case TaskState.WaitForCvdUpload:
                    return stepFactory.CreateWaitForCvdToUploadStep(originalCvdEnvironment);
                case TaskState.MoveBiToTempLocation:
                    originalCvdEnvironment.ScannerCreator = originalCvdEnvironment.CreateMoveBiScanner;
                    return stepFactory.CreateDiskScannerStep(originalCvdEnvironment);
                case TaskState.RemoveBiFromDisk:
                    originalCvdEnvironment.ScannerCreator = originalCvdEnvironment.CreateRemoveBiScanner;
                    return stepFactory.CreateDiskScannerStep(originalCvdEnvironment);
                case TaskState.RemoveBiFromDb:
                    // CustomAction is set on the original environment just before the
                    // delete-base-image step is built from it.
                    originalCvdEnvironment.CustomAction = originalCvdEnvironment.ActionOnDeleteBaseImage;
                    return stepFactory.CreateDeleteBaseImageStep(originalCvdEnvironment);
                case TaskState.MoveCvdToTempLocation:
                    // Moving and removing the CVD act on the environment from
                    // GeTempRefCvdEnvironment, not on the original CVD.
                    refCvdEnvironment.ScannerCreator = refCvdEnvironment.CreateMoveCvdScanner;
                    return stepFactory.CreateDiskScannerStep(refCvdEnvironment);
                case TaskState.RemoveCvdFromDisk:
                    refCvdEnvironment.ScannerCreator = refCvdEnvironment.CreateRemoveCvdScanner;
                    return stepFactory.CreateDiskScannerStep(refCvdEnvironment);
                case TaskState.RemoveCvdFromDb:
                    return stepFactory.CreateRemoveCvdFromDbStep(refCvdEnvironment);
                // Completed, Canceled and Failed all end in a final step built on the original
                // CVD.
                case TaskState.Completed:
                    return stepFactory.CreateFinalStep(originalCvdEnvironment);
                case TaskState.DisconnectContainersOnCancel:
                    return stepFactory.CreateStatelessDeviceOperationsStep(refCvdEnvironment);
                case TaskState.Canceled:
                    return stepFactory.CreateFinalStep(originalCvdEnvironment);
                case TaskState.Failed:
                    return stepFactory.CreateFinalStep(originalCvdEnvironment);
            }
            // Any state without a case above throws TaskFatalException naming that state.
            throw new TaskFatalException(String.Format("State {0} is unsupported", State));
        }

        public override void CancelTask()
        {
            // An unbounded bound replaces the current taskBound before any cancel work runs.
            taskBound = new UnboundedTaskBound();
            // Setting the cancel path first makes IsCanceled true. The RunStateMachine call below
            // therefore moves along the cancel table instead of treating ExecutionStopOnError as a
            // failure.
            taskEnvironment.ExecutionPath = MoveStateCode.MoveCancelPath;
            if (NeedToChangeStateOnCancel())
            {
                // For most states this moves State to its cancel-table successor before the run.
                // Example: a task canceled in SuspendDevices moves to MoveCvdToTempLocation.
                RunStateMachine(StepExecutionResult.ExecutionStopOnError, null);
            }
            // Runs the task with a fresh QueueStatus, then hands over to the base cancel logic.
            RunTask(new QueueStatus());
            base.CancelTask();
        }

        protected override void LoadAppropriateStateMachine()
        {
            // If ExecutionPath matches none of the three values, fsm keeps the table it already
            // had.
            if (taskEnvironment.ExecutionPath == MoveStateCode.MoveDefaultPath)
            {
                fsm = fsmOnNormalPath;
            }
            else if (taskEnvironment.ExecutionPath == MoveStateCode.MoveCancelPath)
            {
                fsm = fsmOnCancel;
            }
            else if (taskEnvironment.ExecutionPath == MoveStateCode.MoveFailurePath)
            {
                fsm = fsmOnFailure;
            }
        }

        private bool NeedToChangeStateOnCancel()
        {
            // These five states are themselves rollback steps in the cancel table. Keeping the
            // state lets the current step run under the cancel table instead of being skipped.
            // Example: a task canceled in MoveBiToTempLocation stays there and then goes on to
            // RemoveBiFromDb.
            switch (State)
            {
                case TaskState.RestoreDevicesState:
                case TaskState.RemoveCvdFromDb:
                case TaskState.RemoveBiFromDb:
                case TaskState.MoveBiToTempLocation:
                case TaskState.MoveCvdToTempLocation:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// safe method to deal with state machine
        /// </summary>
        /// <param name="result">the result of the step execution</param>
        /// <param name="e">exception if the step fails</param>
        [PublicForTestPurposes]
        public override void RunStateMachine(StepExecutionResult result, Exception e)
        {
            // The base handling runs first; the state is advanced here afterward.
            base.RunStateMachine(result, e);

            // The cancel check comes before the result is looked at. While canceling, any result,
            // including ExecutionStopOnError, advances one cancel-table step, and the failure path
            // is never entered.
            if (IsCanceled())
            {
                // The dictionary indexer throws KeyNotFoundException if the current state has no
                // entry in the loaded table.
                taskEnvironment.State = fsm[State].NextState;
                return;
            }

            switch (result)
            {
                case StepExecutionResult.ExecutionStopOnError:
                    // On error, the path switches to failure and the method re-enters with
                    // ExecutionSuccess. That call runs base.RunStateMachine again and then
                    // advances State by one transition of whatever table fsm holds at that point.
                    AbortTaskOnFailure();
                    RunStateMachine(StepExecutionResult.ExecutionSuccess, null);
                    break;
                case StepExecutionResult.ExecutionSuccess:
                    // Result values other than these two leave the state unchanged.
                    taskEnvironment.State = fsm[State].NextState;
                    break;
            }
        }
    }
}
