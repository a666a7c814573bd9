/*
 * Reverts a CVD to a snapshot as a resumable background task driven by a fixed state table. The
 * main path suspends devices and waits for them to disconnect, clears temporary storage, computes
 * a delta manifest, copies files, writes CVD objects, layers, statistics and properties, updates
 * the database, archives and commits, then restores device state. All mutable data, State and
 * TaskId included, lives in one RevertCvdEnvironment that every step receives and that Serialize
 * and Deserialize persist. GetStep turns the current state into a step, and RunStateMachine picks
 * the next state from each step's result. Failures pass through a container-mode restore before
 * Failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Events;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.BackRunner;
using Ralsalia.Server.Common.BackRunner.Scanners;
using Ralsalia.Server.Common.BackRunner.Tasks;
using Ralsalia.Server.Common.BackRunner.TaskSteps;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Ralsalia.Server.Common.Management.Server.BackRunner.v3.TaskSteps.BiLessRebase;

namespace Ralsalia.Server.Common.Management.Server.BackRunner.v3
{
    [SerializableWorkTask(WorkTasks.RevertCvdTask)]
    public class RevertCvdToSnapshotWorkTask : WorkTaskV3Base
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(RevertCvdToSnapshotWorkTask));

        /// <summary>
        /// Shared by every step the task creates. It holds the state, task id, queue status, chosen
        /// scanner creator and the CVD objects read before the database update.
        /// </summary>
        private readonly RevertCvdEnvironment taskEnvironment;

        /// <summary>
        /// Order matters here. The environment must exist before Deserialize writes into it.
        /// RunStateMachine is handed to the environment as a delegate, so the environment can
        /// invoke it with step results.
        /// </summary>
        public RevertCvdToSnapshotWorkTask(ITaskEnvironment env, string data)
            : base(env.ServerCommonEnvironment)
        {
            fsm = taskFsm;
            PrepareDiskActivityTaskEnvironment();
            taskEnvironment = new RevertCvdEnvironment(
                ServerCommonEnvironment, env.VolumeMounter, taskBound, RunStateMachine);
            // State and TaskId are read from the environment, so they hold the persisted values
            // only after this call.
            Deserialize(data);
        }

        /// <summary>
        /// The task has one state table for every path.
        /// </summary>
        protected override void LoadAppropriateStateMachine()
        {
            fsm = taskFsm;
        }

        /// <summary>
        /// This override returns false in every case, so the task never reports itself canceled
        /// through it.
        /// </summary>
        public override bool IsCanceled()
        {
            return false;
        }

        /// <summary>
        /// Maps each state to its successor, its progress label, the percentage reached when it
        /// ends, and whether it is visible in the database. Following NextState from Starting gives
        /// the main path, with EndProgress 0, 0, 5, 10, 15, 45, 50, 70, 75, 78, 80, 85, 90, 92, 95,
        /// 100. Start, WaitForDisconnect, PreserveLayer and Complete are not reached from Starting;
        /// they join the path only when State already holds one of them. Completed and Failed point
        /// to themselves. The entries with an empty label are exactly those with IsDbVisible false.
        /// </summary>
        private static readonly IDictionary<TaskState, StateAndProgress> taskFsm =
            new Dictionary<TaskState, StateAndProgress>
            {
                {
                    TaskState.Starting,
                    new StateAndProgress
                    {
                        NextState = TaskState.SuspendDevices,
                        ProgressString = ManagementStrings.Starting(), EndProgress = 0, IsDbVisible = true
                    }
                },
                {
                    TaskState.Start,
                    new StateAndProgress
                    {
                        NextState = TaskState.SuspendDevices,
                        ProgressString = ManagementStrings.Starting(),
                        EndProgress = 0,
                        IsDbVisible = true
                    }
                },
                {
                    TaskState.SuspendDevices,
                    new StateAndProgress
                    {
                        NextState = TaskState.WaitForDevicesDisconnected,
                        ProgressString = ManagementStrings.DisconnectDevices(),
                        EndProgress = 0,
                        IsDbVisible = true
                    }
                },
                {
                    TaskState.WaitForDevicesDisconnected,
                    new StateAndProgress
                    {
                        NextState = TaskState.SetActionsOnCvd,
                        ProgressString = ManagementStrings.WaitForDevicesDisconnection(),
                        EndProgress = 5,
                        IsDbVisible = true
                    }
                },
                {
                    TaskState.WaitForDisconnect,
                    new StateAndProgress
                    {
                        NextState = TaskState.SetActionsOnCvd,
                        ProgressString = ManagementStrings.WaitForDevicesDisconnection(),
                        EndProgress = 5,
                        IsDbVisible = true
                    }
                },
                {
                    TaskState.SetActionsOnCvd,
                    new StateAndProgress
                    {
                        NextState = TaskState.RemoveCvdTemporaryStorage, ProgressString = "", EndProgress = 10,
                        IsDbVisible = false
                    }
                },
                {
                    TaskState.PreserveLayer,
                    new StateAndProgress
                    {
                        NextState = TaskState.CalculateDeltaManifest,
                        ProgressString = ManagementStrings.CleanupCvdTemporaryStorage(),
                        EndProgress = 15, 
                        IsDbVisible = true
                    }
                },
                {
                    TaskState.RemoveCvdTemporaryStorage,
                    new StateAndProgress
                    {
                        NextState = TaskState.CalculateDeltaManifest, 
                        ProgressString = ManagementStrings.CleanupCvdTemporaryStorage(), 
                        EndProgress = 15, 
                        IsDbVisible = true
                    }
                },
                {
                    TaskState.CalculateDeltaManifest,
                    new StateAndProgress
                    {
                        NextState = TaskState.CopyFilesToTarget, ProgressString = "", EndProgress = 45, IsDbVisible = false
                    }
                },
                {
                    TaskState.CopyFilesToTarget,
                    new StateAndProgress
                    {
                        NextState = TaskState.SetCvdObjects,
                        ProgressString = ManagementStrings.CopySnapshot(), EndProgress = 50, IsDbVisible = true
                    }
                },
                {
                    TaskState.SetCvdObjects,
                    new StateAndProgress
                    {
                        NextState = TaskState.SetLayersInfo, 
                        ProgressString = ManagementStrings.CopyCvdObjects(), EndProgress = 70, IsDbVisible = true
                    }
                },
                {
                    TaskState.SetLayersInfo,
                    new StateAndProgress
                    {
                        NextState = TaskState.LoadManifestStatistics, ProgressString = "", EndProgress = 75, IsDbVisible = false
                    }
                },
                {
                    TaskState.LoadManifestStatistics,
                    new StateAndProgress
                    {
                        NextState = TaskState.SaveCvdProperties, ProgressString = "", EndProgress = 78, IsDbVisible = false
                    }
                },
                {
                    TaskState.SaveCvdProperties,
                    new StateAndProgress
                    {
                        NextState = TaskState.UpdateDbObjects, ProgressString = "", EndProgress = 80, IsDbVisible = false
                    }
                },
                {
                    TaskState.UpdateDbObjects,
                    new StateAndProgress
                    {
                        NextState = TaskState.ArchiveAndCommit, ProgressString = ManagementStrings.UpdateCvd(), EndProgress = 85, IsDbVisible = true
                    }
                },
                {
                    TaskState.ArchiveAndCommit,
                    new StateAndProgress
                    {
                        NextState = TaskState.SetDriversInfo,
                        ProgressString = ManagementStrings.Committing(), EndProgress = 90, IsDbVisible = true
                    }
                },
                {
                    TaskState.SetDriversInfo,
                    new StateAndProgress
                    {
                        NextState = TaskState.RestoreDevicesState, ProgressString = "", EndProgress = 92, IsDbVisible = false
                    }
                },
                {TaskState.RestoreDevicesState,
                    new StateAndProgress
                    {
                        NextState = TaskState.Completed,
                        ProgressString = ManagementStrings.ResumingDeviceOperations(), EndProgress = 95, IsDbVisible = true
                    }
                },
                {TaskState.Completed,
                    new StateAndProgress
                    {
                        NextState = TaskState.Completed, ProgressString = ManagementStrings.Done(), EndProgress = 100, IsDbVisible = true
                    }
                },
                {TaskState.Complete,
                    new StateAndProgress
                    {
                        NextState = TaskState.Completed, ProgressString = ManagementStrings.Done(), EndProgress = 100, IsDbVisible = true
                    }
                },
                {TaskState.FailureCleanupRestoreContainersMode,
                    new StateAndProgress
                    {
                        NextState = TaskState.Failed,
                        ProgressString = ManagementStrings.ResumingDeviceOperations(), EndProgress = 95, IsDbVisible = true
                    }
                },
                {TaskState.Failed,
                    new StateAndProgress
                    {
                        NextState = TaskState.Failed, ProgressString = ManagementStrings.Failed(), EndProgress = 100, IsDbVisible = true
                    }
                }
            };

        /// <summary>
        /// Kept on the environment so the steps that receive it can reach the queue status.
        /// </summary>
        protected override void OnStartRunTask(IQueueStatus queueStatus)
        {
            taskEnvironment.QueueStatus = queueStatus;
        }

        /// <summary>
        /// State is set to the failure cleanup in every case, so the next step restores containers
        /// mode before the task ends in Failed. A fatal exception rethrown inside the try lands in
        /// the catch below, so it is logged there rather than reported as an event.
        /// </summary>
        protected override void OnReportFailureRunTask(Exception e)
        {
            try
            {
                if (ExceptionUtils.IsExceptionFatal(e))
                    throw e;
                logger.Error("Fatal exception when running RevertCvdToSnapshot task, trying to resume devices.", e);
                // Reports a critical REVERT_FAILED / TASK_INCOMPLETE event whose parameters are
                // the string "CVD" and the CVD id.
                ServerCommonEnvironment.EventLogger.ReportAndLogEvent(
                    EventSeverity.Critical, ServerEventMajorCode.REVERT_FAILED, ServerEventMinorCode.TASK_INCOMPLETE,
                    e, new[] { "CVD", taskEnvironment.CvdId.ToString() });
            }
            catch
            {
                logger.Error("RevertCvdToSnapshot failed to report event.", e);
            }
            State = TaskState.FailureCleanupRestoreContainersMode;
        }

        [PublicForTestPurposes]
        public override void RunStateMachine(StepExecutionResult result, Exception e)
        {
            base.RunStateMachine(result, e);
            switch (result)
            {
                case StepExecutionResult.ExecutionStopOnError:
                    State = TaskState.FailureCleanupRestoreContainersMode;
                    break;
                case StepExecutionResult.ExecutionSuccess:
                    State = fsm[State].NextState;
                    break;
                case StepExecutionResult.ExecutionHandleableError:
                    TryHandleStepError(e);
                    break;
            }
        }

        /// <summary>
        /// Every error is logged. Only a DelListCorruptedException during CopyFilesToTarget changes
        /// State: it rewinds to RemoveCvdTemporaryStorage, so the cleanup, the delta manifest and
        /// the copy run again in that order. Any other error or state leaves State as it was.
        /// </summary>
        private void TryHandleStepError(Exception e)
        {
            logger.Error("Error in task step.", e);
            switch (State)
            {
                case TaskState.CopyFilesToTarget:
                    var delListCorruptedException = e as DelListCorruptedException;
                    if (delListCorruptedException == null)
                        return;
                    logger.Error("Del list is unrecoverable, restarting revert.");
                    State = TaskState.RemoveCvdTemporaryStorage;
                    break;
            }
        }

        /// <summary>
        /// Read from the environment, so it reflects the persisted id only after Deserialize.
        /// </summary>
        public override TaskId TaskId
        {
            get { return taskEnvironment.TaskId; }
        }

        /// <summary>
        /// Both reads and writes go through the environment. The serialized form therefore carries
        /// the current state, and a task built from serialized data starts from the saved state.
        /// </summary>
        public override TaskState State
        {
            get { return taskEnvironment.State; }
            protected set { taskEnvironment.State = value; }
        }

        private void Deserialize(String data)
        {
            taskEnvironment.Deserialize(data);
        }

        /// <summary>
        /// The whole persisted form belongs to the environment; the constructor reads it back
        /// through Deserialize.
        /// </summary>
        public override String Serialize()
        {
            return taskEnvironment.Serialize();
        }

        /// <summary>
        /// Maps the current state to a new step over the shared environment. Alias states share a
        /// step with their main-path partner, and the final states share one final step. The disk
        /// scanner step serves three states, each of which selects its scanner by setting
        /// ScannerCreator on the environment just before the step is made. UpdateDbObjects first
        /// loads the CVD objects from the archive. A state with no case throws
        /// InvalidOperationException.
        /// </summary>
        public override ITaskStep GetStep()
        {
            switch (State)
            {
                case TaskState.Starting:
                case TaskState.Start:
                    return stepFactory.CreateEmptyStateStep(taskEnvironment);
                case TaskState.Completed:
                case TaskState.Complete:
                case TaskState.Canceled:
                case TaskState.Failed:
                    return stepFactory.CreateFinalStep(taskEnvironment);
                case TaskState.SuspendDevices:
                    return stepFactory.CreateSuspendContainersStep(taskEnvironment);
                case TaskState.WaitForDevicesDisconnected:
                case TaskState.WaitForDisconnect:
                    return stepFactory.CreateWaitForContainersDisconnectedStep(taskEnvironment);
                case TaskState.SetActionsOnCvd:
                    return stepFactory.CreateSetActionsOnCvdStep(taskEnvironment);
                case TaskState.SetDriversInfo:
                    return stepFactory.CreateSetDriversInfoStep(taskEnvironment);
                case TaskState.RemoveCvdTemporaryStorage:
                case TaskState.PreserveLayer:
                    taskEnvironment.ScannerCreator = taskEnvironment.ScannerCreatorOnRemoveCvdTemporaryStorage;
                    return stepFactory.CreateDiskScannerStep(taskEnvironment);
                case TaskState.CalculateDeltaManifest:
                    return stepFactory.CreateCalculateDeltaManifestStep(taskEnvironment);
                case TaskState.CopyFilesToTarget:
                    taskEnvironment.ScannerCreator = taskEnvironment.ScannerCreatorOnCopyFilesToTarget;
                    return stepFactory.CreateDiskScannerStep(taskEnvironment);
                case TaskState.SetCvdObjects:
                    taskEnvironment.ScannerCreator = taskEnvironment.ScannerCreatorOnSetCvdObjects;
                    return stepFactory.CreateDiskScannerStep(taskEnvironment);
                case TaskState.SetLayersInfo:
                    return stepFactory.CreateSetLayersInfoStep(taskEnvironment);
                case TaskState.LoadManifestStatistics:
                    return stepFactory.CreateLoadManifestStatisticsStep(taskEnvironment);
                case TaskState.UpdateDbObjects:
                    // Runs before the step is created and fills CvdObjects and
                    // ArchiveHasMinimalSet on the environment the step receives.
                    PrepareForUpdateDbObjects();
                    return stepFactory.CreateUpdateDatabaseObjectsStep(taskEnvironment);
                case TaskState.SaveCvdProperties:
                    return stepFactory.CreatePushCvdPropertiesStep(taskEnvironment);
                case TaskState.ArchiveAndCommit:
                    return stepFactory.CreateArchiveAndCommitStep(taskEnvironment);
                case TaskState.RestoreDevicesState:
                case TaskState.FailureCleanupRestoreContainersMode:
                    return stepFactory.CreateRestoreContainersModeStep(taskEnvironment);
                default:
                    throw new InvalidOperationException("Unexpected task state: " + State);
            }
        }

        /// <summary>
        /// Reads two entries from the reduced archive through the flattening file system. A missing
        /// cvd.info leaves CvdObjects null; otherwise the whole file is deserialized into
        /// CvdObjects. The minimal-set file is only checked for presence. ArchiveHasMinimalSet is
        /// only set to true here and is never reset to false.
        /// </summary>
        private void PrepareForUpdateDbObjects()
        {
            var archiveOpener = taskEnvironment.FlatteningFileSystem.GetArchiveOpener(taskEnvironment.ReducedArchiveInfo);
            // A using block accepts a null stream and simply skips disposing it, so the null check
            // inside is enough.
            using (var fs = archiveOpener.OpenFileRead(new FileProperties { path = "cvd.info", type = FileType.MANIFEST_FILE }))
            {
                if (fs == null)
                    taskEnvironment.CvdObjects = null;
                else
                {
                    var buffer = ArrayAllocator<byte>.Allocate(fs.Length);
                    // Reads the whole file, sized by its length, until every byte is in the buffer.
                    int total = (int) fs.Length;
                    // A short read means the stream ended early, and the method throws before a
                    // partial buffer is deserialized. For example, a 4096-byte cvd.info gets a
                    // 4096-byte buffer, and a read that returns 4000 bytes throws
                    // EndOfStreamException.
                    if (fs.ReadFully(buffer, total) < total)
                        throw new EndOfStreamException("Unexpected end of cvd.info.");
                    var serializer = new CvdObjectsSerializer();
                    taskEnvironment.CvdObjects = serializer.Deserialize(buffer);
                }
            }
            using (var fs = archiveOpener.OpenFileRead(new FileProperties { path = StaticUtils.ConstructCvdObjectPath("dynamicMinimalSet.xml"), type = FileType.DiskOnlyData }))
            {
                if (fs != null)
                    taskEnvironment.ArchiveHasMinimalSet = true;
            }
        }
    }
}
