using Ralsalia.Server.Common.BackRunner.TaskEnvironments;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.AutoCreateCvd;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.BiLessRebase;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.DataIntegrity;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.GenericSteps;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.MoveCvd;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.RevertToSnapshot;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.RunReport;
using Ralsalia.Server.Common.BackRunner.TaskSteps;

namespace Ralsalia.Server.Common.BackRunner.TaskStepFactory {
    /// <summary>
    /// A common interface for the TaskStepFactory. The factory creates TaskStep instances
    /// according to the specific step.
    /// </summary>
    public interface ITaskStepFactory {
        /// <summary>
        /// Creates a new EmptyStepState instance
        /// </summary>
        /// <returns>new EmptyStepState instance</returns>
        ITaskStep CreateEmptyStateStep(IStepServerCommonEnvironment environment);

        /// <summary>
        /// Creates a new FinalState instance
        /// </summary>
        /// <returns>new FinalState instance</returns>
        ITaskStep CreateFinalStep(IStepServerCommonEnvironment environment);

        /// <summary>
        /// Creates a new SuspendContainersState instance.
        /// </summary>
        /// <returns>A new SuspendContainersState instance.</returns>
        ITaskStep CreateSuspendContainersStep(IStatefulDeviceOperationsEnvironment environment);

        /// <summary>
        /// Creates a new WaitForContainersDisconnectedState instance.
        /// </summary>
        /// <returns>A new WaitForContainersDisconnectedState instance.</returns>
        ITaskStep CreateWaitForContainersDisconnectedStep(ICommonDeviceOperationsEnvironment environment);

        /// <summary>
        /// Creates a new SetActionsOnCvdState instance.
        /// </summary>
        /// <returns>A new SetActionsOnCvdState instance.</returns>
        ITaskStep CreateSetActionsOnCvdStep(ISetActionsOnCvdEnvironment environment);

        /// <summary>
        /// Creates a new DiskScannerState instance.
        /// </summary>
        /// <returns>A new DiskScannerState instance.</returns>
        ITaskStep CreateDiskScannerStep(IScannerEnvironment environment);

        /// <summary>
        /// Creates a new CalculateDeltaManifestState instance.
        /// </summary>
        /// <returns>A new CalculateDeltaManifestState instance.</returns>
        ITaskStep CreateCalculateDeltaManifestStep(ICalculateDeltaManifestEnvironment environment);

        /// <summary>
        /// Creates a new SetLayersInfoState instance.
        /// </summary>
        /// <returns>A new SetLayersInfoState instance.</returns>
        ITaskStep CreateSetLayersInfoStep(IFlatteningEnvironment environment);

        /// <summary>
        /// Creates a new LoadManifestStatisticsState instance.
        /// </summary>
        /// <returns>A new LoadManifestStatisticsState instance.</returns>
        ITaskStep CreateLoadManifestStatisticsStep(ILoadManifestStatisticsEnvironment environment);

        /// <summary>
        /// Creates a new PushCvdPropertiesState instance.
        /// </summary>
        /// <returns>A new PushCvdPropertiesState instance.</returns>
        ITaskStep CreatePushCvdPropertiesStep(IPushCvdPropertiesEnvironment environment);

        /// <summary>
        /// Creates a new ArchiveAndCommitState instance.
        /// </summary>
        /// <returns>A new ArchiveAndCommitState instance.</returns>
        ITaskStep CreateArchiveAndCommitStep(ICommitLayerEnvironment environment);

        /// <summary>
        /// Creates a new UpdateDatabaseObjectsState instance.
        /// </summary>
        /// <returns>A new UpdateDatabaseObjectsState instance.</returns>
        ITaskStep CreateUpdateDatabaseObjectsStep(IUpdateDatabaseObjectsEnvironment environment);

        /// <summary>
        /// Creates a new RestoreContainersModeState instance.
        /// </summary>
        /// <returns>A new RestoreContainersModeState instance.</returns>
        ITaskStep CreateRestoreContainersModeStep(IStatefulDeviceOperationsEnvironment environment);

        /// <summary>
        /// Creates a new ExtractCvdPropertiesState instance.
        /// </summary>
        /// <returns>A new ExtractCvdPropertiesState instance.</returns>
        ITaskStep CreateExtractCvdPropertiesStep(IExtractCvdPropertiesStepEnvironment environment);

        /// <summary>
        /// Creates a new CreateTempRefCvdState instance.
        /// </summary>
        /// <returns>A new CreateTempRefCvdState instance.</returns>
        ITaskStep CreateCreateTempRefCvdStep(ICreateTempRefCvdStepEnvironment environment);

        /// <summary>
        /// Creates a new AttachCvdToWorkTaskState instance.
        /// </summary>
        /// <returns>A new AttachCvdToWorkTaskState instance.</returns>
        ITaskStep CreateAttachCvdToWorkTaskStep(IAttachCvdToWorkTaskStepEnvironment environment);

        /// <summary>
        /// Creates a new PrepareCvdForUploadState instance.
        /// </summary>
        /// <returns>A new PrepareCvdForUploadState instance.</returns>
        ITaskStep CreatePrepareCvdForUploadStep(IPrepareCvdForUploadStepEnvironment environment);

        /// <summary>
        /// Creates a new WaitForCvdToUploadState instance.
        /// </summary>
        /// <returns>A new WaitForCvdToUploadState instance.</returns>
        ITaskStep CreateWaitForCvdToUploadStep(IWaitForCvdToUploadStepEnvironment environment);

        /// <summary>
        /// Creates a new CreateBaseImageState instance.
        /// </summary>
        /// <returns>A new CreateBaseImageState instance.</returns>
        ITaskStep CreateCreateBaseImageStep(ICreateBaseImageStepEnvironment environment);

        /// <summary>
        /// Creates a new CaptureLayerFromRefCvdState instance.
        /// </summary>
        /// <returns>A new CaptureLayerFromRefCvdState instance.</returns>
        ITaskStep CreateCaptureLayerFromRefCvdStep(ICaptureLayerFromCvdStepEnvironment environment);

        /// <summary>
        /// Creates a new StatelessDeviceOperationsState instance.
        /// </summary>
        /// <returns>A new StatelessDeviceOperationsState instance.</returns>
        ITaskStep CreateStatelessDeviceOperationsStep(IStatelessDeviceOperationsEnvironment environment);

        /// <summary>
        /// Creates a new RemoveCvdFromDbState instance.
        /// </summary>
        /// <returns>A new RemoveCvdFromDbState instance.</returns>
        ITaskStep CreateRemoveCvdFromDbStep(IGetCvdStepEnvironment environment);

        /// <summary>
        /// Creates a new AssignDeviceState instance.
        /// </summary>
        /// <returns>A new AssignDeviceState instance.</returns>
        ITaskStep CreateAssignDeviceStep(IAssignDeviceStepEnvironment environment);

        /// <summary>
        /// Creates a new DeleteBaseImageState instance.
        /// </summary>
        /// <returns>A new DeleteBaseImageState instance.</returns>
        ITaskStep CreateDeleteBaseImageStep(IRunCustomActionStepEnvironment environment);

        /// <summary>
        /// Creates a new SetDriversInfoState instance.
        /// </summary>
        /// <returns>A new SetDriversInfoState instance.</returns>
        ITaskStep CreateSetDriversInfoStep(IRunCustomActionStepEnvironment environment);

        /// <summary>
        /// Creates a new RunCustomState instance.
        /// </summary>
        /// <returns>A new RunCustomState instance.</returns>
        ITaskStep CreateRunCustomStep(IRunCustomActionStepEnvironment environment);

        /// <summary>
        /// Creates a new WaitForNoTasksRunningState instance.
        /// </summary>
        /// <returns>A new WaitForNoTasksRunningState instance.</returns>
        ITaskStep CreateWaitForNoTasksRunningStep(IWaitForNoTasksRunningStepEnvironment environment);

        /// <summary>
        /// Creates a new CreateBisToCloneState instance.
        /// </summary>
        /// <returns>A new CreateBisToCloneState instance.</returns>
        ITaskStep CreateCreateBisToCloneStep(ICreateBisToCloneStepEnvironment environment);

        /// <summary>
        /// Creates a new WaitForBisToCloneState instance.
        /// </summary>
        /// <returns>A new WaitForBisToCloneState instance.</returns>
        ITaskStep CreateWaitForBisToCloneStep(IWaitForBisToBeClonedEnvironment environment);

        /// <summary>
        /// Creates a new ValidateEnoughDiskSpaceState instance.
        /// </summary>
        /// <returns>A new ValidateEnoughDiskSpaceState instance.</returns>
        ITaskStep CreateValidateEnoughDiskSpaceStep(IValidateEnoughDiskSpaceEnvironment environment);

        /// <summary>
        /// Creates a new AutoCreateCvdState instance.
        /// </summary>
        /// <returns>A new AutoCreateCvdState instance.</returns>
        ITaskStep CreateAutoCreateCvdStep(IAutoCreateCvdStepEnvironment environment);

        /// <summary>
        /// Creates a new CyclicVolumeIterationStep instance.
        /// </summary>
        /// <returns>A new CyclicVolumeIterationStep instance.</returns>
        ITaskStep CreateCyclicVolumeIterationStep(ICyclicVolumeIterationEnvironment taskEnvironment);

        /// <summary>
        /// Create a new ScanSisAreaStep instance.
        /// </summary>
        /// <param name="taskEnvironment">The state's execution environment.</param>
        /// <returns>A new ScanSisAreaStep instance.</returns>
        ITaskStep CreateScanSisAreaStep(IScanSisAreaEnvironment taskEnvironment);

        /// <summary>
        /// Creates a new WaitForLayerRecordingCompletionStep.
        /// </summary>
        /// <param name="taskEnvironment">The task's environment.</param>
        ITaskStep CreateWaitForLayerRecordingCompletionStep(IWaitForLayerRecordingCompletionEnvironment taskEnvironment);

        /// <summary>
        /// Creates a new CaptureVdiskFromVdiskStep instance.
        /// </summary>
        /// <param name="taskEnvironment">The task's environment.</param>
        ITaskStep CreateMountVirutalDiskAndCaptureAppLayer(ICaptureVirtualDiskAppLayerWorkTaskEnvironment taskEnvironment);

        /// <summary>
        /// Creates a new CopyVirtualDiskStep instance.
        /// </summary>
        /// <param name="taskEnvironment">The task's environment.</param>
        ITaskStep CreateCopyVirtualDiskStep(ICaptureVirtualDiskAppLayerWorkTaskEnvironment taskEnvironment);

        /// <summary>
        /// Creates a new WaitForCaptureVirtualDiskFromVirtualDiskStep instance.
        /// </summary>
        /// <param name="taskEnvironment">The task's environment.</param>
        ITaskStep CreateWaitForCaptureVirtualDiskFromVirtualDiskStep(ICaptureVirtualDiskAppLayerWorkTaskEnvironment taskEnvironment);

        /// <summary>
        /// Creates a new ResetRefCvdStep instance.
        /// </summary>
        /// <param name="taskEnvironment">The task's environment.</param>
        ITaskStep CreateResetRefCvdStep(IResetRefCvdEnvironment taskEnvironment);

        /// <summary>
        /// Creates a new RunReportStep instance.
        /// </summary>
        /// <param name="taskEnvironment">The task's environment.</param>
        ITaskStep CreateRunReport(IRunReportEnvironment taskEnvironment);

        /// <summary>
        /// Builds a step that waits until a condition becomes true. The condition comes from the
        /// environment type. Whether the step checks once and yields, or blocks while it waits, is
        /// left to the implementation.
        /// </summary>
        ITaskStep CreateWaitForConditionBecomeTrueStep(IWaitForConditionBecomeTrueEnvironment taskEnvironment);

        /// <summary>
        /// Initialize, condition check and afterthought are named after the three clauses of a C#
        /// for statement. All three take the same ILoopStepEnvironment type, so a task can hand one
        /// environment instance to each of them.
        /// </summary>
        ITaskStep CreateLoopInitializeStep(ILoopStepEnvironment taskEnvironment);

        /// <summary>
        /// Builds the step that tests the loop condition. It takes the same environment type as the
        /// initialize and afterthought steps. Which path the task takes from here is expressed
        /// through the routing codes, not by this factory.
        /// </summary>
        ITaskStep CreateLoopConditionCheckStep(ILoopStepEnvironment taskEnvironment);

        /// <summary>
        /// Builds the step that advances the loop between iterations. It has the same environment
        /// type as its two sibling loop steps, so any counter it changes is visible to the
        /// condition check only through that shared environment.
        /// </summary>
        ITaskStep CreateLoopAfterthoughtStep(ILoopStepEnvironment taskEnvironment);

        /// <summary>
        /// The environment type is IScheduleNextRunStepEnvironment, not a reschedule-named type.
        /// Use that interface when building an environment for this step.
        /// </summary>
        ITaskStep CreateRescheduleTaskStep(IScheduleNextRunStepEnvironment taskEnvironment);

        /// <summary>
        /// This starts the full integrity chain, which pairs with
        /// CreateEnqueueCvdIntegrityTasksStep. Its environment type is separate from the light
        /// scan's, so the two chains cannot swap environments by mistake.
        /// </summary>
        ITaskStep CreateFindCandidatesForCvdIntegrityTasksStep(IFindCandidatesForCvdIntegrityStepEnvironment taskEnvironment);

        /// <summary>
        /// The environment type is IMarkNotScannedCvdsStepEnvironment, which differs from both
        /// candidate finders. A task that runs this alongside them needs an environment
        /// implementing each interface involved.
        /// </summary>
        ITaskStep CreateMarkNotScannedCvdsTasksStep(IMarkNotScannedCvdsStepEnvironment taskEnvironment);

        /// <summary>
        /// This starts the light integrity chain, which pairs with
        /// CreateEnqueueCvdLightIntegrityTasksStep. It takes
        /// IFindCandidatesForLightIntegrityStepEnvironment, not the full-integrity finder's type.
        /// </summary>
        ITaskStep CreateFindCandidatesForLightIntegrityScanStep(IFindCandidatesForLightIntegrityStepEnvironment taskEnvironment);
        
        /// <summary>
        /// This enqueues full integrity tasks, so it belongs after
        /// CreateFindCandidatesForCvdIntegrityTasksStep. Its environment type is
        /// IScheduleCvdIntegrityStepEnvironment, not the finder's type.
        /// </summary>
        ITaskStep CreateEnqueueCvdIntegrityTasksStep(IScheduleCvdIntegrityStepEnvironment taskEnvironment);

        /// <summary>
        /// This enqueues light scan tasks, so it belongs after
        /// CreateFindCandidatesForLightIntegrityScanStep. It takes
        /// IScheduleLightIntegrityScanStepEnvironment.
        /// </summary>
        ITaskStep CreateEnqueueCvdLightIntegrityTasksStep(IScheduleLightIntegrityScanStepEnvironment taskEnvironment);

        /// <summary>
        /// Creates the appropriate task step according to the task's state type
        /// </summary>
        ITaskStep CreateTaskStep<TStepEnvironment>(TaskState state, TStepEnvironment stepEnvironment);
    }
}
