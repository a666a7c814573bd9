/*
 * Supplies state and actions to the steps of a task that moves a list of Cvds from their volumes
 * to a target volume, one Cvd at a time. All persistent data sits in a MoveCvdSerializableState,
 * so Deserialize must run before any member that reads taskState. Static tables keyed by TaskState
 * choose the start and success message, the custom action and the scanner factory for the current
 * State. Volume lookups are cached per instance and cleared when the task advances to the next
 * Cvd. Scanners report work through StoreCvdProgress into the state, and UpdateProgressCallback
 * reads it back for the progress formatter.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.Scanners;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.MoveCvd;
using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
using Ralsalia.Server.Common.BackRunner.TaskSteps;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.Management.Server.Server;
using Ralsalia.Server.Common.Management.Server.Server.Modules;
using Ralsalia.Server.Common.Stores;

namespace Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments
{
    public class MoveCvdEnvironment : StepExecutionEventHandler, IRunCustomActionStepEnvironment,
        IStatefulDeviceOperationsEnvironment, ICommonDeviceOperationsEnvironment, IWaitForNoTasksRunningStepEnvironment,
        ICreateBisToCloneStepEnvironment, IWaitForBisToBeClonedEnvironment, IValidateEnoughDiskSpaceEnvironment,
        IScannerEnvironment
    {
        private readonly IWorkQueueScheduler workQueueScheduler;
        private readonly IVolumeMounter volumeMounter;
        /// <summary>
        /// Public id of the serialized task; it is passed to every cloner and remover and is part
        /// of each temporary Cvd path, so all steps of one task share the same temporary location.
        /// </summary>
        public long serializedId;
        /// <summary>
        /// Set only by Deserialize; every property that reads or writes task data goes through this
        /// object, so Serialize writes out everything the steps have changed.
        /// </summary>
        private MoveCvdSerializableState taskState;
        private ITaskProgressFormater internalProgressFormater;
        /// <summary>
        /// Created together with internalProgressFormater on the first read of ProgressFormater;
        /// MoveToNextCvd calls MoveNext on it, so ProgressFormater must have been read before the
        /// task advances to the next Cvd.
        /// </summary>
        private MultipleEntitiesTaskProgress<PvdId> multiEntityFormater;
        private Volume targetVolume;
        private Volume sourceVolume;
        /// <summary>
        /// Cache for the volume found by the stored sourceVolumeId, kept apart from sourceVolume,
        /// which is found through the Cvd itself; once UpdateCvdVolume points the Cvd at the
        /// target, only this lookup still reaches the volume the Cvd came from.
        /// </summary>
        private Volume previousSourceVolume;

        /// <summary>
        /// The two message tables and customStepAction share the same seven keys; reading them with
        /// a State that has no entry throws, so the custom-action step may only run in those
        /// states.
        /// </summary>
        private static readonly IDictionary<TaskState, string> startCustomStepMessage = new Dictionary<TaskState, string>();
        private static readonly IDictionary<TaskState, string> successCustomStepMessage = new Dictionary<TaskState, string>();
        private static readonly IDictionary<TaskState, Action<MoveCvdEnvironment>> customStepAction = new Dictionary<TaskState, Action<MoveCvdEnvironment>>();
        /// <summary>
        /// Maps each scanner-driven state to a factory; several states share one factory, for
        /// example RemoveCvdFromDisk and CleanDestination both remove the Cvd on the target volume.
        /// </summary>
        private static readonly IDictionary<TaskState, Func<MoveCvdEnvironment,IIterativeScanner>> scannerCreationAction = new Dictionary<TaskState, Func<MoveCvdEnvironment, IIterativeScanner>>();

        /// <summary>
        /// Fills all four tables once per process, before any instance reads them.
        /// </summary>
        static MoveCvdEnvironment()
        {
            FillStartCustomStepMessages();
            FillSuccessCustomStepMessages();
            FillCustomStepAction();
            FillScannerCreationAction();
        }

        private static void FillStartCustomStepMessages()
        {
            startCustomStepMessage.Add(TaskState.SaveCvdProperties, "Loading next Cvd properties");
            // These states run an action with no starting text, so they map to null.
            startCustomStepMessage.Add(TaskState.MoveToNextEntity, null);
            startCustomStepMessage.Add(TaskState.ChangeTaskExecutionPath, null);
            startCustomStepMessage.Add(TaskState.PrepareForCvdCopy, null);
            startCustomStepMessage.Add(TaskState.ChangeCvdVolume, null);
            startCustomStepMessage.Add(TaskState.PrepareForCvdRemove, null);
            startCustomStepMessage.Add(TaskState.CancelAction, "Canceling task");

        }
        
        private static void FillSuccessCustomStepMessages()
        {
            successCustomStepMessage.Add(TaskState.SaveCvdProperties, "Successfully moved to next Cvd");
            successCustomStepMessage.Add(TaskState.MoveToNextEntity, null);
            successCustomStepMessage.Add(TaskState.ChangeTaskExecutionPath, null);
            successCustomStepMessage.Add(TaskState.PrepareForCvdCopy, null);
            successCustomStepMessage.Add(TaskState.ChangeCvdVolume, null);
            successCustomStepMessage.Add(TaskState.PrepareForCvdRemove, null);
            successCustomStepMessage.Add(TaskState.CancelAction, null);
        }

        private static void FillCustomStepAction()
        {
            customStepAction.Add(TaskState.SaveCvdProperties, obj => obj.MoveToNextCvdAndLoadProperties());
            customStepAction.Add(TaskState.MoveToNextEntity, obj => obj.FinishTaskOrContinueToNextCvd());
            customStepAction.Add(TaskState.ChangeTaskExecutionPath, obj => obj.ChangePathExecutionToDefault());
            customStepAction.Add(TaskState.PrepareForCvdCopy, obj => obj.ResetCurrentCvdProgress());
            customStepAction.Add(TaskState.ChangeCvdVolume, obj => obj.UpdateCvdVolume());
            customStepAction.Add(TaskState.PrepareForCvdRemove, obj => obj.ResetCurrentCvdProgress());
            customStepAction.Add(TaskState.CancelAction, obj => obj.AuditCancelTask());
        }

        private static void FillScannerCreationAction()
        {
            scannerCreationAction.Add(TaskState.RemoveCvdFromDisk, obj => obj.CreateCvdRemoverOnTarget());
            scannerCreationAction.Add(TaskState.CleanDestination, obj => obj.CreateCvdRemoverOnTarget());
            scannerCreationAction.Add(TaskState.RemoveCvdTemporaryStorage, obj => obj.CreateCvdTempStorageRemoverOnTarget());
            scannerCreationAction.Add(TaskState.CopyFilesToTarget, obj => obj.CreateCvdCloner());
            scannerCreationAction.Add(TaskState.CopyCvd, obj => obj.CreateCvdCloner());
            scannerCreationAction.Add(TaskState.MoveFilesToTarget, obj => obj.CreateCvdMoverOnTarget());
            scannerCreationAction.Add(TaskState.MoveCvdToTempLocation, obj => obj.CreateCvdMoverOnSource());
            scannerCreationAction.Add(TaskState.DeleteCvd, obj => obj.CreateCvdTempStorageRemoverOnSource());
            scannerCreationAction.Add(TaskState.RemoveFilesFromSource, obj => obj.CreateCvdTempStorageRemoverOnSource());
        }

        /// <summary>
        /// The volume mounter is read once here; the server environment itself is kept for every
        /// storage and factory call.
        /// </summary>
        public MoveCvdEnvironment(IServerCommonEnvironment serverCommonEnvironment, IWorkQueueScheduler workQueueScheduler, ExecutionCallback onComplete)
            : base(onComplete)
        {
            this.workQueueScheduler = workQueueScheduler;
            this.volumeMounter = serverCommonEnvironment.VolumeMounter;
            this.ServerCommonEnvironment = serverCommonEnvironment;
        }

        #region Environment interface implementation
        #region ITaskBaseStepEnvironment
        public void Deserialize(string data)
        {
            // Passes the stored text through an upgrader, so state saved by an older task format
            // is brought to the current layout before use.
            this.taskState = new TaskSerializedStateToLatestUpgrader().SafeDeserializeMoveCvdFromPreviousVersion(data);
        }

        public string Serialize()
        {
            return this.taskState.Serialize();
        }

        public TaskState State
        {
            get { return this.taskState.state; }
            set { this.taskState.state = value; }
        }

        public MoveStateCode ExecutionPath
        {
            get { return this.taskState.executionPath; }
            private set { this.taskState.executionPath = value; }
        }

        public ITaskProgressFormater ProgressFormater
        {
            get
            {
                if (this.internalProgressFormater == null)
                {
                    // The formatter starts at the stored currCvdIndex, so a task resumed after
                    // deserialization reports progress from the Cvd it stopped at.
                    this.multiEntityFormater = new MultipleEntitiesTaskProgress<PvdId>(this.taskState.cvdIds, this.taskState.currCvdIndex);
                    this.internalProgressFormater = new ContinuousTaskProgress(this.multiEntityFormater, this.UpdateProgressCallback);
                }
                return this.internalProgressFormater;
            }
        }

        [PublicForTestPurposes]
        public void UpdateProgressCallback(ref long currentProgress, ref long totalProgressToAchieve)
        {
            // Progress for the current Cvd is taken from the state; for example, 30 done out of
            // currCvdSize 120 gives 30 and 120.
            currentProgress = this.taskState.currCvdProgress;
            totalProgressToAchieve = this.taskState.currCvdSize;
        }
        #endregion

        #region ITaskBaseStepEnvironment
        public MoveCvdSerializableState InnerState { get { return this.taskState; } }

        public IServerCommonEnvironment ServerCommonEnvironment { get; private set; }
        /// <summary>
        /// Indexes cvdIds with currCvdIndex, so reading it once the index has passed the last Cvd,
        /// as after AuditCancelTask, fails.
        /// </summary>
        public PvdId CvdId { get { return this.taskState.cvdIds[this.taskState.currCvdIndex]; } }

        public ImageIdentifier[] BisToClone { get { return this.taskState.bisToClone; } set { this.taskState.bisToClone = value; } }

        public IVolumeMounter VolumeMounter { get { return this.volumeMounter; } }

        public ICloneBaseImagesStore BaseImagesStore
        {
            get
            {
                // A new helper, task creator and monitor are built on every read; nothing is
                // cached between reads.
                IBiCloneHelper biCloneHelper = new BiCloneHelper(this.ServerCommonEnvironment, new TaskCreator(this.ServerCommonEnvironment, this.workQueueScheduler), new TaskMonitor(this.ServerCommonEnvironment));
                return new CloneBaseImagesStore(biCloneHelper);
            }
        }

        public WorkTasks TaskToWaitFor { get { return WorkTasks.CloneBiTask; } }

        public IDeviceOperations DeviceOperations
        {
            get { return this.ServerCommonEnvironment.GetDeviceOperations(); }
        }

        public DeviceState[] OriginalContainersState { get { return this.taskState.originalContainerState; } set { this.taskState.originalContainerState = value; } }
        #endregion
        #region IScannerStepEnvironment
        public IIterativeScanner Scanner
        {
            get
            {
                // Each read builds a new scanner for the current State, and most factories also
                // clear LastDone first; a State that has no factory in the table makes the lookup
                // throw.
                return scannerCreationAction[this.State].Invoke(this);
            }            
        }

        public IQueueStatus QueueStatus { get; set; }
        #endregion
        #region ICustonActionStepEnviroment methods

        public Volume TargetVolume
        {
            get
            {
                // Only a found volume is cached; a missing one is queried again on the next read
                // and then reported as a handleable step error.
                if (this.targetVolume == null)
                {
                    this.targetVolume = this.ServerCommonEnvironment.Storage.RunQuery(s => this.ServerCommonEnvironment.CommonStorageOperations.GetVolume(s, this.taskState.targetVolumeId));
                }

                if (this.targetVolume == null)
                {
                    throw new TaskStepHandleableError(string.Format("Target volume {0} doesn't exist anymore.", this.taskState.targetVolumeId));
                }

                return this.targetVolume;
            }
        }

        public Volume SourceVolume
        {
            get
            {
                if (this.sourceVolume == null)
                {
                    // Finds the volume through the current Cvd rather than through a stored volume
                    // id, so the result follows whatever volume the Cvd record points to when
                    // first read.
                    this.sourceVolume = this.ServerCommonEnvironment.Storage.RunQuery(s => this.ServerCommonEnvironment.CommonStorageOperations.GetVolume(s, this.CvdId));
                }

                if (this.sourceVolume == null)
                {
                    throw new TaskStepHandleableError(string.Format("Cvd {0} and/or its volume do not exist anymore.", this.CvdId));
                }

                return this.sourceVolume;
            }
        }

        public long Size
        {
            get
            {
                // Queried on every read with no caching; the result is the Cvd's byte count.
                var pvd = this.ServerCommonEnvironment.Storage.RunQuery(s => this.ServerCommonEnvironment.CommonStorageOperations.GetCvd(s, this.CvdId));

                if (pvd == null)
                {
                    throw new TaskStepHandleableError(string.Format("Cvd {0} does not exist anymore.", this.CvdId));
                }

                return pvd.PvdByteCount;
            }
        }

        public long? ContainerId
        {
            get
            {
                return this.ServerCommonEnvironment.Storage.RunQuery(s =>
                {
                    var pvd = this.ServerCommonEnvironment.CommonStorageOperations.GetCvd(s, this.CvdId);

                    if (pvd == null)
                    {
                        // Thrown inside the query delegate, so the error leaves RunQuery before
                        // the container is read.
                        throw new TaskStepHandleableError(string.Format("Cvd {0} does not exist anymore.", this.CvdId));
                    }

                    // A Cvd without a container yields null instead of an id.
                    return pvd.Container == null ? (long?)null : pvd.Container.ContainerId.Id;
                });
            }
        }

        public long? PvdId
        {
            get { return this.CvdId.Id; }
        }

        public IBiLocator BiLocator
        {
            get { return this.ServerCommonEnvironment.GetBiLocator(); }
        }

        public string LastDone
        {
            // Holds the scanner's last finished item in the serialized state, so a resumed scan
            // can continue after it; most scanner factories set it to null before building a new
            // scanner.
            get { return this.taskState.lastCopied; }
            set { this.taskState.lastCopied = value; }
        }

        public ITaskBound TaskBound
        {
            private get;
            set;
        }

        public string OnStartingStepMessage
        {
            // Looked up by State, so every state that can run the custom step needs an entry, even
            // a null one.
            get { return startCustomStepMessage[this.State]; }
        }

        public string OnSuccessMessage
        {
            get { return successCustomStepMessage[this.State]; }
        }

        public Func<TaskExecutionResult> CustomAction
        {
            get
            {
                return () =>
                {
                    // The action for the current State runs synchronously; any exception it throws
                    // leaves the delegate before a result is returned.
                    customStepAction[this.State].Invoke(this);
                    // Once the action finishes without error, the step always reports the
                    // environment's InProgress result.
                    return this.ServerCommonEnvironment.InProgress;
                };
            }
        }

        #endregion
        #region ICustomActionStepEnviroment on step Decision
        #region TaskState.SaveCvdProperties
        private void MoveToNextCvd()
        {
            // Advances the index and clears the error flag so that a consistency error in the next
            // Cvd is reported again.
            taskState.currCvdIndex++;
            this.taskState.errorInCurrentCvdDetected = false;
            this.multiEntityFormater.MoveNext();
        }
        [PublicForTestPurposes]
        public void MoveToNextCvdAndLoadProperties()
        {
            MoveToNextCvd();
            
            // Both volume caches are cleared before SourceVolume is read, otherwise the previous
            // Cvd's volume would be returned and saved as the new source.
            this.sourceVolume = null;
            this.previousSourceVolume = null;
            // The source volume id is saved in the state so that SourceVolumeById can still find
            // it after the Cvd record is moved to the target volume.
            taskState.sourceVolumeId = SourceVolume.Id;
                   
            var cvd = this.ServerCommonEnvironment.Storage.RunQuery(s => this.ServerCommonEnvironment.CommonStorageOperations.GetCvd(s, this.CvdId));
            if (cvd == null)
            {
                throw new TaskStepHandleableError(string.Format("Cvd {0} not found.", CvdId));
            }
            // The Cvd's file count, not its byte count, becomes the total that
            // UpdateProgressCallback reports against.
            taskState.currCvdSize = cvd.PvdFileCount;
            taskState.currCvdProgress = 0;
            
            if (taskState.autoSelectVolume)
            {
                // With auto selection each Cvd gets its own target: the active volume with the
                // most free space other than its source.
                var newVolume = this.ServerCommonEnvironment.VolumeStore.GetAnotherActiveVolumeWithMaxFreeSpace(this.SourceVolume.Id);
                if (newVolume == null)
                {
                    throw new TaskFatalException(string.Format("No active volume except {0} exists.", this.SourceVolume));
                }

                taskState.targetVolumeId = newVolume.Id;
                // Clears the cached target so that the next TargetVolume read loads the newly
                // chosen volume.
                this.targetVolume = null;
            }
        }
        
        [PublicForTestPurposes]
        public void OnCvdErrorDetected()
        {
            // The flag limits marking and event logging to once per Cvd; it stays set until
            // MoveToNextCvd moves on.
            if (!this.taskState.errorInCurrentCvdDetected)
            {
                var currentCvdId = this.taskState.cvdIds[this.taskState.currCvdIndex];
                var pvd = this.ServerCommonEnvironment.Storage.RunQuery(s =>
                {
                    // The Cvd is flagged for an integrity check and read back in the same query,
                    // so its name is available for the event.
                    this.ServerCommonEnvironment.CommonStorageOperations.MarkCvdNeedIntegrityCheck(s, currentCvdId, true);
                    return this.ServerCommonEnvironment.CommonStorageOperations.GetCvd(s, currentCvdId);
                });


                this.ServerCommonEnvironment.EventLogger.ReportAndLogEvent(default(long?), currentCvdId.Id, default(int?), default(int?), EventSeverity.Critical, ServerEventMajorCode.MOVE_CVD_FAILED, ServerEventMinorCode.CVD_CONSISTENCY_ERROR_DETECTED, pvd.Name, currentCvdId.ToString());
                this.taskState.errorInCurrentCvdDetected = true;
            }
        }        
        #endregion

        #region TaskState.CancelAction
        [PublicForTestPurposes]
        public void AuditCancelTask()
        {
            // Logs a cancellation warning for the current Cvd and each one after it; with four
            // Cvds and the index at 1, events go out for indexes 1, 2 and 3 and the index ends at
            // 4.
            while (this.taskState.currCvdIndex < this.taskState.cvdIds.Length)
            {
                this.ServerCommonEnvironment.EventLogger.ReportAndLogEvent(default(long?), CvdId.Id, default(int?), default(int?), EventSeverity.Warning, ServerEventMajorCode.MOVE_CVD_CANCELED_BY_USER, ServerEventMinorCode.TASK_ASSIGNMENT_CANCELLED, CvdId.ToString());
                this.taskState.currCvdIndex++;
            }
        }
        #endregion
        #region TaskState.MoveToNextEntity
        [PublicForTestPurposes]
        public void FinishTaskOrContinueToNextCvd()
        {
            // Chooses the next-entity path only while some Cvd remains after the current one: with
            // three Cvds, index 1 sets it and index 2 leaves the path as it was.
            if (this.taskState.currCvdIndex < this.taskState.cvdIds.Length -1)
            {
                this.ExecutionPath = MoveStateCode.MoveNextEntityPath;
            }
        }
        #endregion

        #region TaskState.VerifyTaskExecutionPath

        [PublicForTestPurposes]
        public void ChangePathExecutionToDefault()
        {
            // Run by the ChangeTaskExecutionPath state to send execution back to the default path.
            this.ExecutionPath = MoveStateCode.MoveDefaultPath;
        }

        [PublicForTestPurposes]
        public void ChangePathExecutionToCancel()
        {
            this.ExecutionPath = MoveStateCode.MoveCancelPath;
        }

        [PublicForTestPurposes]
        public void ChangePathExecutionToFailure()
        {
            // Changes the path only for the last Cvd; for any earlier Cvd the current path stays.
            if (taskState.currCvdIndex == taskState.cvdIds.Length - 1)
                this.ExecutionPath = MoveStateCode.MoveFailurePath;
        }
        #endregion

        #region PrepareForCvdCopy && PrepareForCvdRemove
        [PublicForTestPurposes]
        public void ResetCurrentCvdProgress()
        {
            // Run by both PrepareForCvdCopy and PrepareForCvdRemove, so copying and removing each
            // count the Cvd's progress from zero.
            this.taskState.currCvdProgress = 0;
        }

        [PublicForTestPurposes]
        public void StoreCvdProgress(long doneOnLastIteration)
        {
            // Passed to WriteBackScanner by the cloner and source remover; each call adds one
            // iteration's work, for example 10 then 15 gives 25.
            this.taskState.currCvdProgress += doneOnLastIteration;
        }
        #endregion
        #region ChangeCvdVolume
        [PublicForTestPurposes]
        public void UpdateCvdVolume()
        {
            // Points the Cvd's record at the target volume; later SourceVolume lookups through the
            // Cvd would find the target, which is why source-side scanners use SourceVolumeById.
            this.ServerCommonEnvironment.Storage.RunUpdate(s => this.ServerCommonEnvironment.CommonStorageOperations.UpdateCvdVolume(s, this.CvdId, this.TargetVolume));
        }
        #endregion
        #endregion
        #endregion
        #region Scanners creation
        #region RemoveCvdTemporaryStorage
        [PublicForTestPurposes]
        public IIterativeScanner CreateCvdTempStorageRemoverOnTarget()
        {
            this.LastDone = null;
            // Differs from CreateCvdRemoverOnTarget only in passing true rather than false as the
            // fourth argument.
            return this.ServerCommonEnvironment.CreateCvdRemover(this.TargetVolume, this.CvdId,this.TaskBound,true, this.serializedId);
        }
        #endregion

        #region RemoveCvdFromDisk - Clean Destination
        [PublicForTestPurposes]
        public IIterativeScanner CreateCvdRemoverOnTarget()
        {
            this.LastDone = null;
            return this.ServerCommonEnvironment.CreateCvdRemover(this.TargetVolume, this.CvdId, this.TaskBound, false, this.serializedId);
        }
        #endregion

        #region Full path - CopyCvd
        [PublicForTestPurposes]
        public IIterativeScanner CreateCvdCloner()
        {
            var cvd = this.ServerCommonEnvironment.Storage.RunQuery(s => this.ServerCommonEnvironment.CommonStorageOperations.GetCvd(s, this.CvdId));
            // The Cvd's Reference flag is passed to the cloner; unlike the other factories this
            // one leaves LastDone as it is.
            var isReference = cvd.Reference;
            // OnCvdErrorDetected is handed to the cloner as its callback, so consistency errors
            // found while copying mark the Cvd and log one critical event.
            var cvdCloner = this.ServerCommonEnvironment.CreateCvdCloner(this.SourceVolume, this.TargetVolume, this.CvdId, isReference, this.TaskBound,this.serializedId, this.OnCvdErrorDetected);
            // Wrapped so that work done by the cloner is added to the current Cvd's progress
            // through StoreCvdProgress.
            return new WriteBackScanner(cvdCloner, this.StoreCvdProgress);
        }
        #endregion

        #region MoveFilesToTarget
        [PublicForTestPurposes]
        public IIterativeScanner CreateCvdMoverOnTarget()
        {
            this.LastDone = null;
            // Moves files on the target volume from the task's temporary Cvd path to the Cvd's
            // regular path.
            return this.ServerCommonEnvironment.CreateOnVolumeMover(this.TargetVolume,this.TaskBound, StaticUtils.ConstructCvdTmpPath(this.serializedId, this.CvdId), StaticUtils.ConstructCvdPath(this.CvdId));
        }
        #endregion
        #region MoveCvdToTempLocation
        private Volume SourceVolumeById
        {
            get
            {
                if (this.previousSourceVolume == null)
                {
                    // Looked up by the id saved in MoveToNextCvdAndLoadProperties instead of
                    // through the Cvd, so it keeps finding the original volume after the Cvd
                    // record has been changed.
                    this.previousSourceVolume = this.ServerCommonEnvironment.Storage.RunQuery(s => this.ServerCommonEnvironment.CommonStorageOperations.GetVolume(s, this.taskState.sourceVolumeId));
                }

                if (this.previousSourceVolume == null)
                {
                    throw new TaskStepHandleableError(string.Format("Cvd {0}'s previous volume {1} do not exist anymore.", this.CvdId, this.taskState.sourceVolumeId));
                }

                return this.previousSourceVolume;
            }
        }

        [PublicForTestPurposes]
        public IIterativeScanner CreateCvdMoverOnSource()
        {
            this.LastDone = null;
            // Moves in the opposite direction to CreateCvdMoverOnTarget, from the Cvd's regular
            // path to the temporary path, on the original source volume.
            return this.ServerCommonEnvironment.CreateOnVolumeMover(this.SourceVolumeById, this.TaskBound, StaticUtils.ConstructCvdPath(this.CvdId), StaticUtils.ConstructCvdTmpPath(this.serializedId, this.CvdId));
        }
        #endregion
        #region RemoveCvdTemporaryStorage && RemoveFilesFromSource
        [PublicForTestPurposes]
        public IIterativeScanner CreateCvdTempStorageRemoverOnSource()
        {
            this.LastDone = null;
            // Used for both DeleteCvd and RemoveFilesFromSource; it works on the original volume
            // found by stored id and adds removal work to the Cvd's progress.
            var cvdRemover = this.ServerCommonEnvironment.CreateCvdRemover(this.SourceVolumeById, this.CvdId, this.TaskBound, true, this.serializedId);
            return new WriteBackScanner(cvdRemover, this.StoreCvdProgress);
        }
        #endregion
        #endregion

    }
}
