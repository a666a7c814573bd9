using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.Scanners;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments;
using Ralsalia.Server.Common.BackRunner.TaskSteps;
using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Stores;

namespace Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments
{
    /// <summary>
    /// Task environment for removing one or more CVDs: their devices are disconnected and
    /// removed, their files moved aside and deleted, their records removed. What must survive a
    /// restart lives in taskState; the step of each state is given its work from the tables
    /// below, by State.
    /// </summary>
    public class RemoveCvdEnvironment : StepExecutionEventHandler, IRunCustomActionStepEnvironment, IGetCvdStepEnvironment,
        IStatelessDeviceOperationsEnvironment, IScannerEnvironment, IWaitForNoTasksRunningStepEnvironment
    {
        private static readonly IDictionary<TaskState, Action<RemoveCvdEnvironment>> customStepAction = new Dictionary<TaskState, Action<RemoveCvdEnvironment>>
        {
            { TaskState.SaveCvdProperties, env => env.LoadCvdProperties() },
            { TaskState.MoveToNextEntity, env => env.FinishTaskOrContinueToNextCvd() },
            { TaskState.ChangeTaskExecutionPath, env => env.MoveToNextCvd() },
            { TaskState.CancelAction, env => env.AuditCancelTask() },
            { TaskState.ClearLayerAssignments, env => env.ClearLayerAssignments() },
            { TaskState.RescueCvds, env => env.RescueCvds() },
        };

        private static readonly IDictionary<TaskState, Func<RemoveCvdEnvironment, IIterativeScanner>> scannerCreationAction = new Dictionary<TaskState, Func<RemoveCvdEnvironment, IIterativeScanner>>
        {
            { TaskState.MoveCvdToTempLocation, env => env.CreateCvdMoverToTempLocation() },
            { TaskState.RemoveCvdTemporaryStorage, env => env.CreateCvdTempStorageRemover() },
        };

        private readonly IVolumeMounter volumeMounter;
        private RemoveCvdSerializableState taskState;
        private ITaskProgressFormater internalProgressFormater;
        private MultipleEntitiesTaskProgress<PvdId> multiEntityFormater;
        private Volume cvdVolume;

        /// <summary>
        /// The task's work queue entry id, part of the temporary path the CVD's files are moved to.
        /// </summary>
        public long serializedId;

        public RemoveCvdEnvironment(IServerCommonEnvironment serverCommonEnvironment, IVolumeMounter volumeMounter, ExecutionCallback onComplete)
            : base(onComplete)
        {
            ServerCommonEnvironment = serverCommonEnvironment;
            this.volumeMounter = volumeMounter ?? serverCommonEnvironment.VolumeMounter;
        }

        public void Deserialize(string data)
        {
            taskState = new TaskSerializedStateToLatestUpgrader().SafeDeserializeRemoveCvdFromPreviousVersion(data);
        }

        public string Serialize()
        {
            return taskState.Serialize();
        }

        public IServerCommonEnvironment ServerCommonEnvironment { get; private set; }

        public TaskId TaskId
        {
            get { return taskState.taskId; }
        }

        public TaskState State
        {
            get { return taskState.state; }
            set { taskState.state = value; }
        }

        public MoveStateCode ExecutionPath
        {
            get { return taskState.executionPath; }
            private set { taskState.executionPath = value; }
        }

        /// <summary>
        /// Set when the task is cancelled; the cancel path then rescues the CVDs not yet removed.
        /// </summary>
        public bool Cancelled { get; set; }

        public ITaskBound TaskBound { private get; set; }

        public IQueueStatus QueueStatus { get; set; }

        public ITaskProgressFormater ProgressFormater
        {
            get
            {
                if (internalProgressFormater == null)
                {
                    multiEntityFormater = new MultipleEntitiesTaskProgress<PvdId>(taskState.cvdIds, taskState.currCvdIndex);
                    internalProgressFormater = new ContinuousTaskProgress(multiEntityFormater, UpdateProgressCallback);
                }
                return internalProgressFormater;
            }
        }

        [PublicForTestPurposes]
        public void UpdateProgressCallback(ref long currentProgress, ref long totalProgressToAchieve)
        {
            currentProgress = taskState.currCvdProgress;
            totalProgressToAchieve = taskState.currCvdSize;
        }

        public PvdId CvdId
        {
            get { return taskState.cvdIds[taskState.currCvdIndex]; }
        }

        #region Device operations

        public IDeviceOperations DeviceOperations
        {
            get { return ServerCommonEnvironment.GetDeviceOperations(); }
        }

        /// <summary>
        /// Devices are first disconnected and kept waiting for the server, then removed.
        /// </summary>
        public StatelessDeviceOperation ActionType
        {
            get { return State == TaskState.RemoveDevice ? StatelessDeviceOperation.Remove : StatelessDeviceOperation.DisconnectAndMarkPendingAction; }
        }

        public WorkTasks TaskToWaitFor
        {
            get { return WorkTasks.FlattenTask; }
        }

        #endregion

        #region Custom actions

        public string OnStartingStepMessage
        {
            get { return null; }
        }

        public string OnSuccessMessage
        {
            get { return null; }
        }

        public Func<TaskExecutionResult> CustomAction
        {
            get
            {
                return () =>
                {
                    customStepAction[State].Invoke(this);
                    return ServerCommonEnvironment.InProgress;
                };
            }
        }

        [PublicForTestPurposes]
        public void LoadCvdProperties()
        {
            cvdVolume = null;
            Pvd cvd = GetCvd();
            taskState.currCvdSize = cvd == null ? 0 : cvd.PvdFileCount;
            taskState.currCvdProgress = 0;
        }

        [PublicForTestPurposes]
        public void FinishTaskOrContinueToNextCvd()
        {
            // A cancelled task starts no further CVD.
            if (ExecutionPath != MoveStateCode.MoveCancelPath && taskState.currCvdIndex < taskState.cvdIds.Length - 1)
            {
                ExecutionPath = MoveStateCode.MoveNextEntityPath;
            }
        }

        /// <summary>
        /// Goes on with the next CVD, on the default path unless the task was cancelled.
        /// </summary>
        [PublicForTestPurposes]
        public void MoveToNextCvd()
        {
            taskState.currCvdIndex++;
            if (multiEntityFormater != null)
            {
                multiEntityFormater.MoveNext();
            }
            if (ExecutionPath != MoveStateCode.MoveCancelPath)
            {
                ExecutionPath = MoveStateCode.MoveDefaultPath;
            }
        }

        [PublicForTestPurposes]
        public void ChangePathExecutionToCancel()
        {
            ExecutionPath = MoveStateCode.MoveCancelPath;
        }

        /// <summary>
        /// The failure path is taken on the last CVD only; an earlier CVD's failure lets the task
        /// go on with the next one.
        /// </summary>
        [PublicForTestPurposes]
        public void ChangePathExecutionToFailure()
        {
            if (taskState.currCvdIndex == taskState.cvdIds.Length - 1)
            {
                ExecutionPath = MoveStateCode.MoveFailurePath;
            }
        }

        [PublicForTestPurposes]
        public void AuditCancelTask()
        {
            for (int index = taskState.currCvdIndex; index < taskState.cvdIds.Length; index++)
            {
                PvdId cvdId = taskState.cvdIds[index];
                ServerCommonEnvironment.EventLogger.ReportAndLogEvent(null, cvdId.Id, null, null, EventSeverity.Warning,
                    ServerEventMajorCode.REMOVE_CVD_FAILED, ServerEventMinorCode.TASK_ASSIGNMENT_CANCELLED, cvdId.ToString());
            }
        }

        [PublicForTestPurposes]
        public void ClearLayerAssignments()
        {
            ServerCommonEnvironment.Storage.RunUpdate(s =>
            {
                ServerCommonEnvironment.CommonStorageOperations.UpdateCvdPendingLayers(s, CvdId, null, new BaseImage[0]);
                ServerCommonEnvironment.CommonStorageOperations.UpdateCvdActualLayers(s, CvdId, null, new BaseImage[0]);
            });
        }

        /// <summary>
        /// The CVDs of the task not yet removed, the current one included, are no longer pending
        /// removal.
        /// </summary>
        [PublicForTestPurposes]
        public void RescueCvds()
        {
            ServerCommonEnvironment.Storage.RunUpdate(s =>
            {
                for (int index = Math.Max(taskState.currCvdIndex, 0); index < taskState.cvdIds.Length; index++)
                {
                    Pvd cvd = ServerCommonEnvironment.CommonStorageOperations.GetCvd(s, taskState.cvdIds[index], true);
                    if (cvd != null)
                    {
                        cvd.PendingRemoval = false;
                    }
                }
            });
        }

        #endregion

        #region Scanners

        public IIterativeScanner Scanner
        {
            get { return scannerCreationAction[State].Invoke(this); }
        }

        /// <summary>
        /// Kept in memory only: a restarted task scans the state again from its start, which
        /// moving and deleting files allows.
        /// </summary>
        public string LastDone { get; set; }

        public Volume SourceVolume
        {
            get
            {
                if (cvdVolume == null)
                {
                    Pvd cvd = GetCvd();
                    if (cvd == null || cvd.Volume == null)
                    {
                        throw new TaskStepHandleableError(string.Format("Cvd {0} and/or its volume do not exist anymore.", CvdId));
                    }
                    cvdVolume = cvd.Volume;
                }
                return cvdVolume;
            }
        }

        [PublicForTestPurposes]
        public IIterativeScanner CreateCvdMoverToTempLocation()
        {
            LastDone = null;
            return ServerCommonEnvironment.CreateOnVolumeMover(SourceVolume, TaskBound,
                StaticUtils.ConstructCvdPath(CvdId), StaticUtils.ConstructCvdTmpPath(serializedId, CvdId));
        }

        [PublicForTestPurposes]
        public IIterativeScanner CreateCvdTempStorageRemover()
        {
            LastDone = null;
            return new WriteBackScanner(ServerCommonEnvironment.CreateCvdRemover(SourceVolume, CvdId, TaskBound, true, serializedId), StoreCvdProgress);
        }

        [PublicForTestPurposes]
        public void StoreCvdProgress(long doneOnLastIteration)
        {
            taskState.currCvdProgress += doneOnLastIteration;
        }

        #endregion

        private Pvd GetCvd()
        {
            return ServerCommonEnvironment.Storage.RunQuery(s => ServerCommonEnvironment.CommonStorageOperations.GetCvd(s, CvdId, true));
        }
    }
}
