/*
 * Builds task steps in two ways: typed factory methods that each construct one concrete step class
 * from its matching environment, and a generic lookup keyed by TaskState. For the lookup, the
 * static constructor runs once per AppDomain, before first use. It scans the assembly that defines
 * StepTypeAttribute and records, for every type carrying that attribute, the TaskState it
 * declares. CreateTaskStep later reads that shared, static map and calls the recorded type's
 * constructor by reflection, passing the given environment. The typed methods never touch the map.
 * Every call, typed or generic, returns a fresh step instance, so no step object is shared between
 * callers.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Ralsalia.Common.Logger;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.AutoCreateCvd;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.BiLessRebase;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.DataIntegrity;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.GenericSteps;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.MoveCvd;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.RevertToSnapshot;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.RunReport;
using Ralsalia.Server.Common.BackRunner.TaskSteps;
using Ralsalia.Server.Common.BackRunner.TaskSteps.v3;
using Ralsalia.Server.Common.BackRunner.TaskSteps.v3.AutoCreateCvd;
using Ralsalia.Server.Common.BackRunner.TaskSteps.v3.BiLessRebase;
using Ralsalia.Server.Common.BackRunner.TaskSteps.v3.DataIntegrityScan;
using Ralsalia.Server.Common.BackRunner.TaskSteps.v3.GenericSteps;
using Ralsalia.Server.Common.BackRunner.TaskSteps.v3.MoveCvd;
using Ralsalia.Server.Common.BackRunner.TaskSteps.v3.RevertToSnapshot;
using Ralsalia.Server.Common.BackRunner.TaskSteps.v3.RunReport;

namespace Ralsalia.Server.Common.BackRunner.TaskStepFactory
{
    /// <summary>
    /// A non-generic factory which allows creation of different steps that relates to one or more task state.
    /// </summary>
    public class UniversalTaskStepFactory : ITaskStepFactory
    {
        /// <summary>
        /// Maps each TaskState to the step Type that declared it, not to an instance or a delegate.
        /// It is filled only during static initialization and is only read afterwards. Each state
        /// can hold at most one type: Dictionary.Add throws ArgumentException if a second
        /// attributed type names a state already present.
        /// </summary>
        private static readonly IDictionary<TaskState, Type> stepCtors;
        /// <summary>
        /// Used only in FillTaskSteps, to report a type that could not be registered.
        /// </summary>
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(UniversalTaskStepFactory));

        /// <summary>
        /// The static field initializers, including the logger, run before this body. That ensures
        /// logging is available if FillTaskSteps hits an error. If an exception escapes here, the
        /// runtime rethrows it as TypeInitializationException on every later use of this class.
        /// </summary>
        static UniversalTaskStepFactory()
        {
            // The dictionary must exist before FillTaskSteps runs, because that method adds to it
            // directly.
            stepCtors = new Dictionary<TaskState, Type>();
            FillTaskSteps();
        }

        /// <summary>
        /// Registration is driven by reflection rather than an explicit list. A new step class
        /// becomes reachable through CreateTaskStep just by carrying StepTypeAttribute in the same
        /// assembly as that attribute. Types in any other assembly are never found.
        /// </summary>
        private static void FillTaskSteps()
        {
            // Assembly.GetTypes returns every type in the assembly, so each one is checked for the
            // attribute below.
            foreach (Type taskStepType in typeof(StepTypeAttribute).Assembly.GetTypes())
            {
                
                // Passing false ignores inherited attributes. A subclass of a registered step is
                // therefore not registered unless it carries its own StepTypeAttribute.
                object[] attributes = taskStepType.GetCustomAttributes(typeof(StepTypeAttribute), false);
                // Types without the attribute are skipped silently. When several attributes are
                // returned, only the first is read.
                if (attributes.Length > 0)
                {
                    try
                    {
                        // Only the Type is stored here, and no step constructor runs. Constructor
                        // failures surface later, from CreateTaskStep.
                        stepCtors.Add(((StepTypeAttribute)attributes[0]).State, taskStepType);
                    }
                    catch (TargetInvocationException ex)
                    {
                        // Logs the error and moves on to the next type, so one bad entry does not
                        // stop the other steps from being registered.
                        logger.Error("Failed creating task step, skipping.", ex);
                    }
                }
            }
        }

        #region ITaskStepFactory Members

        /// <summary>
        /// See <see cref="ITaskStepFactory.CreateEmptyStateStep"/>.
        /// </summary>
        public ITaskStep CreateEmptyStateStep(IStepServerCommonEnvironment environment)
        {
            // Takes the broadest environment interface, IStepServerCommonEnvironment, the same one
            // CreateFinalStep uses.
            return new EmptyStateStep(environment);
        }

        #endregion

        #region IRevisionTaskStepFactory Members

        /// <summary>
        /// See <see cref="ITaskStepFactory.CreateFinalStep"/>.
        /// </summary>
        public ITaskStep CreateFinalStep(IStepServerCommonEnvironment environment)
        {
            // A new FinalStep is built on each call. Nothing here caches or reuses step objects.
            return new FinalStep(environment);
        }

        /// <summary>
        /// See <see cref="ITaskStepFactory.CreateSuspendContainersStep"/>.
        /// </summary>
        public ITaskStep CreateSuspendContainersStep(IStatefulDeviceOperationsEnvironment environment)
        {
            // Takes the same IStatefulDeviceOperationsEnvironment as
            // CreateRestoreContainersModeStep, so one environment object can be passed to both
            // steps.
            return new SuspendContainersStep(environment);
        }

        /// <summary>
        /// See <see cref="ITaskStepFactory.CreateWaitForContainersDisconnectedStep"/>.
        /// </summary>
        public ITaskStep CreateWaitForContainersDisconnectedStep(ICommonDeviceOperationsEnvironment environment)
        {
            // Unlike the suspend step, this takes the wider ICommonDeviceOperationsEnvironment.
            return new WaitForContainersDisconnectedStep(environment);
        }

        /// <summary>
        /// See <see cref="ITaskStepFactory.CreateSetActionsOnCvdStep"/>.
        /// </summary>
        public ITaskStep CreateSetActionsOnCvdStep(ISetActionsOnCvdEnvironment environment)
        {
            return new SetActionsOnCvdStep(environment);
        }

        #endregion

        #region IScanerTaskStepFactory members

        /// <summary>
        /// See <see cref="ITaskStepFactory.CreateDiskScannerStep"/>.
        /// </summary>
        public ITaskStep CreateDiskScannerStep(IScannerEnvironment environment)
        {
            // The only step in the scanner group, built straight from the IScannerEnvironment.
            return new DiskScannerStep(environment);
        }

        #endregion

        #region ISnapshotTaskStepFactory Members

        /// <summary>
        /// See <see cref="ISnapshotTaskStepFactory.CreateCalculateDeltaManifestStep"/>.
        /// </summary>

        public ITaskStep CreateCalculateDeltaManifestStep(ICalculateDeltaManifestEnvironment environment)
        {
            // Each snapshot-group method takes an environment interface narrowed to the one step
            // it builds.
            return new CalculateDeltaManifestStep(environment);
        }

        /// <summary>
        /// See <see cref="ISnapshotTaskStepFactory.CreateLoadManifestStatisticsStep"/>.
        /// </summary>
        public ITaskStep CreateLoadManifestStatisticsStep(ILoadManifestStatisticsEnvironment environment)
        {
            return new LoadManifestStatisticsStep(environment);
        }

        /// <summary>
        /// See <see cref="ISnapshotTaskStepFactory.CreatePushCvdPropertiesStep"/>.
        /// </summary>

        public ITaskStep CreatePushCvdPropertiesStep(IPushCvdPropertiesEnvironment environment)
        {
            return new PushCvdPropertiesStep(environment);
        }

        /// <summary>
        /// See <see cref="ISnapshotTaskStepFactory.CreateSetLayersInfoStep"/>.
        /// </summary>

        public ITaskStep CreateSetLayersInfoStep(IFlatteningEnvironment environment)
        {
            // The environment type here is IFlatteningEnvironment, not an interface named after
            // the step.
            return new SetLayersInfoStep(environment);
        }

        /// <summary>
        /// See <see cref="ISnapshotTaskStepFactory.CreateArchiveAndCommitStep"/>.
        /// </summary>

        public ITaskStep CreateArchiveAndCommitStep(ICommitLayerEnvironment environment)
        {
            return new ArchiveAndCommitStep(environment);
        }

        /// <summary>
        /// See <see cref="ISnapshotTaskStepFactory.CreateUpdateDatabaseObjectsStep"/>.
        /// </summary>

        public ITaskStep CreateUpdateDatabaseObjectsStep(IUpdateDatabaseObjectsEnvironment environment)
        {
            // Builds the step without checking the environment. Any null handling is left to the
            // step's constructor.
            return new UpdateDatabaseObjectsStep(environment);
        }

        /// <summary>
        /// See <see cref="ISnapshotTaskStepFactory.CreateRestoreContainersModeStep"/>.
        /// </summary>
        public ITaskStep CreateRestoreContainersModeStep(IStatefulDeviceOperationsEnvironment environment)
        {
            // Takes the same environment type as CreateSuspendContainersStep.
            return new RestoreContainersModeStep(environment);
        }

        #endregion

        #region IBiLessRebaseTaskStepFactory Members

        /// <summary>
        /// See <see cref="IBiLessRebaseTaskStepFactory.CreateExtractCvdPropertiesStep"/>.
        /// </summary>

        public ITaskStep CreateExtractCvdPropertiesStep(IExtractCvdPropertiesStepEnvironment environment)
        {
            // The BiLessRebase methods below each pair one step class with one dedicated
            // environment interface.
            return new ExtractCvdPropertiesStep(environment);
        }

        /// <summary>
        /// See <see cref="IBiLessRebaseTaskStepFactory.CreateCreateTempRefCvdStep"/>.
        /// </summary>

        public ITaskStep CreateCreateTempRefCvdStep(ICreateTempRefCvdStepEnvironment environment)
        {
            return new CreateTempRefCvdStep(environment);
        }

        /// <summary>
        /// See <see cref="IBiLessRebaseTaskStepFactory.CreateAttachCvdToWorkTaskStep"/>.
        /// </summary>

        public ITaskStep CreateAttachCvdToWorkTaskStep(IAttachCvdToWorkTaskStepEnvironment environment)
        {
            // Returns AttachCvdToWorkTaskStep, built from its own step environment.
            return new AttachCvdToWorkTaskStep(environment);
        }

        /// <summary>
        /// See <see cref="IBiLessRebaseTaskStepFactory.CreatePrepareCvdForUploadStep"/>.
        /// </summary>

        public ITaskStep CreatePrepareCvdForUploadStep(IPrepareCvdForUploadStepEnvironment environment)
        {
            return new PrepareCvdForUploadStep(environment);
        }

        /// <summary>
        /// See <see cref="IBiLessRebaseTaskStepFactory.CreateWaitForCvdToUploadStep"/>.
        /// </summary>

        public ITaskStep CreateWaitForCvdToUploadStep(IWaitForCvdToUploadStepEnvironment environment)
        {
            return new WaitForCvdToUploadStep(environment);
        }

        /// <summary>
        /// See <see cref="IBiLessRebaseTaskStepFactory.CreateCreateBaseImageStep"/>.
        /// </summary>

        public ITaskStep CreateCreateBaseImageStep(ICreateBaseImageStepEnvironment environment)
        {
            // Last of the BiLessRebase group, built from ICreateBaseImageStepEnvironment.
            return new CreateBaseImageStep(environment);
        }

        #endregion

        #region ICaptureLayerFromCvdTaskStepFactory Members

        /// <summary>
        /// See <see cref="ICaptureLayerFromCvdTaskStepFactory.CreateCaptureLayerFromRefCvdStep"/>.
        /// </summary>

        public ITaskStep CreateCaptureLayerFromRefCvdStep(ICaptureLayerFromCvdStepEnvironment environment)
        {
            // The only member of the capture-layer group.
            return new CaptureLayerFromRefCvdStep(environment);
        }

        #endregion

        #region IDeleteCvdTaskStepFactory Members

        /// <summary>
        /// See <see cref="IDeleteCvdTaskStepFactory.CreateStatelessDeviceOperationsStep"/>.
        /// </summary>

        public ITaskStep CreateStatelessDeviceOperationsStep(IStatelessDeviceOperationsEnvironment environment)
        {
            // Uses IStatelessDeviceOperationsEnvironment, separate from the stateful environment
            // taken by the suspend and restore steps.
            return new StatelessDeviceOperationsStep(environment);
        }

        /// <summary>
        /// See <see cref="IDeleteCvdTaskStepFactory.CreateRemoveCvdFromDbStep"/>.
        /// </summary>

        public ITaskStep CreateRemoveCvdFromDbStep(IGetCvdStepEnvironment environment)
        {
            // RemoveCvdFromDbStep is built from IGetCvdStepEnvironment rather than an environment
            // named after removal.
            return new RemoveCvdFromDbStep(environment);
        }

        #endregion

        #region IAssignDeviceTaskStepFactory Members

        /// <summary>
        /// See <see cref="IAssignDeviceTaskStepFactory.CreateAssignDeviceStep"/>.
        /// </summary>

        public ITaskStep CreateAssignDeviceStep(IAssignDeviceStepEnvironment environment)
        {
            // Returns AssignDeviceStep, the only step in its group.
            return new AssignDeviceStep(environment);
        }

        #endregion

        #region IRunCustomActionStepFactory

        /// <summary>
        /// See <see cref="IRunCustomActionStepFactory.CreateDeleteBaseImageStep"/>.
        /// </summary>
        public ITaskStep CreateDeleteBaseImageStep(IRunCustomActionStepEnvironment environment)
        {
            // Returns the same RunCustomActionStep class as CreateSetDriversInfoStep and
            // CreateRunCustomStep. What the step does therefore depends only on the
            // IRunCustomActionStepEnvironment supplied, not on which of the three methods is
            // called.
            return new RunCustomActionStep(environment);
        }

        /// <summary>
        /// See <see cref="IRunCustomActionStepFactory.CreateSetDriversInfoStep"/>.
        /// </summary>
        public ITaskStep CreateSetDriversInfoStep(IRunCustomActionStepEnvironment environment)
        {
            // Same construction as CreateDeleteBaseImageStep, with the action chosen by the
            // environment.
            return new RunCustomActionStep(environment);
        }

        /// <summary>
        /// See <see cref="IRunCustomActionStepFactory.CreateRunCustomStep(IRunCustomActionStepEnvironment)"/>.
        /// </summary>
        public ITaskStep CreateRunCustomStep(IRunCustomActionStepEnvironment environment)
        {
            // The general form of the two methods above, building the same step type.
            return new RunCustomActionStep(environment);
        }

        #endregion

        #region IMoveCvdStepFactory

        /// <summary>
        /// See <see cref="IMoveCvdStepFactory.CreateWaitForNoTasksRunningStep(TaskEnvironments.IWaitForNoTasksRunningStepEnvironment)"/>.
        /// </summary>
        public ITaskStep CreateWaitForNoTasksRunningStep(IWaitForNoTasksRunningStepEnvironment environment)
        {
            // The three move methods each take a separate environment interface.
            return new WaitForNoTasksRunningStep(environment);
        }

        /// <summary>
        /// See <see cref="IMoveCvdStepFactory.CreateCreateBisToCloneStep(ICreateBisToCloneStepEnvironment environment)"/>.
        /// </summary>
        public ITaskStep CreateCreateBisToCloneStep(ICreateBisToCloneStepEnvironment environment)
        {
            // Returns CreateBisToCloneStep, built from ICreateBisToCloneStepEnvironment.
            return new CreateBisToCloneStep(environment);
        }

        /// <summary>
        /// See <see cref="IMoveCvdStepFactory.CreateWaitForBisToCloneStep(IWaitForBisToBeClonedEnvironment environment)"/>.
        /// </summary>
        public ITaskStep CreateWaitForBisToCloneStep(IWaitForBisToBeClonedEnvironment environment)
        {
            // The method is named CreateWaitForBisToCloneStep, but the class it builds is
            // WaitForBisToBeClonedStep, paired with IWaitForBisToBeClonedEnvironment.
            return new WaitForBisToBeClonedStep(environment);
        }

        #endregion

        #region IValidateEnoughDiskSpaceFactory

        /// <summary>
        /// See <see cref="IValidateEnoughDiskSpaceFactory.CreateValidateEnoughDiskSpaceStep(IValidateEnoughDiskSpaceEnvironment)"/>.
        /// </summary>
        /// <param name="environment"></param>
        /// <returns></returns>
        public ITaskStep CreateValidateEnoughDiskSpaceStep(IValidateEnoughDiskSpaceEnvironment environment)
        {
            // The only step in this group, built from IValidateEnoughDiskSpaceEnvironment.
            return new ValidateEnoughDiskSpaceStep(environment);
        }

        #endregion

        #region IAutoCreateCvdStepFactory

        /// <summary>
        /// See <see cref="IAutoCreateCvdStepFactory.CreateAutoCreateCvdStep(IAutoCreateCvdStepEnvironment environment)"/>
        /// </summary>
        /// <param name="environment"></param>
        /// <returns></returns>
        public ITaskStep CreateAutoCreateCvdStep(IAutoCreateCvdStepEnvironment environment)
        {
            // Returns AutoCreateCvdStep, which is also imported from its own namespace group.
            return new AutoCreateCvdStep(environment);
        }

        #endregion

        #region ICyclicVolumeStepFactory

        /// <summary>
        /// See <see cref="ICyclicVolumeStepFactory.CreateCyclicVolumeIterationStep(ICyclicVolumeIterationEnvironment)"/>
        /// </summary>
        /// <returns></returns>
        public ITaskStep CreateCyclicVolumeIterationStep(ICyclicVolumeIterationEnvironment taskEnvironment)
        {
            // The three cyclic-volume methods take distinct environment interfaces, named
            // taskEnvironment here.
            return new CyclicVolumeIterationStep(taskEnvironment);
        }

        /// <summary>
        /// See <see cref="ICyclicVolumeStepFactory.CreateScanSisAreaStep(IScanSisAreaEnvironment)"/>
        /// </summary>
        /// <returns></returns>
        public ITaskStep CreateScanSisAreaStep(IScanSisAreaEnvironment taskEnvironment)
        {
            // Returns ScanSisAreaStep, built from IScanSisAreaEnvironment.
            return new ScanSisAreaStep(taskEnvironment);
        }

        /// <summary>
        /// See <see cref="ICyclicVolumeStepFactory.CreateWaitForLayerRecordingCompletionStep(IWaitForLayerRecordingCompletionEnvironment )"/>
        /// </summary>
        /// <returns></returns>
        public ITaskStep CreateWaitForLayerRecordingCompletionStep(IWaitForLayerRecordingCompletionEnvironment taskEnvironment)
        {
            // Returns WaitForLayerRecordingCompletionStep, built from its matching environment.
            return new WaitForLayerRecordingCompletionStep(taskEnvironment);
        }

        #endregion

        #region ICaptureVirtualDiskAppLayerStepFactory

        /// <summary>
        /// See <see cref="ICaptureVirtualDiskAppLayerStepFactory.CreateMountVirutalDiskAndCaptureAppLayer(ICaptureVirtualDiskAppLayerWorkTaskEnvironment)"/>.
        /// </summary>
        public ITaskStep CreateMountVirutalDiskAndCaptureAppLayer(ICaptureVirtualDiskAppLayerWorkTaskEnvironment taskEnvironment)
        {
            // This group's three methods all accept
            // ICaptureVirtualDiskAppLayerWorkTaskEnvironment, so one environment object can drive
            // the mount, copy and wait steps.
            return new MountVirtualDiskAndCaptureAppLayerStep(taskEnvironment);
        }

        /// <summary>
        /// See <see cref="ICaptureVirtualDiskAppLayerStepFactory.CreateCopyVirtualDiskStep(ICaptureVirtualDiskAppLayerWorkTaskEnvironment)"/>
        /// </summary>
        public ITaskStep CreateCopyVirtualDiskStep(ICaptureVirtualDiskAppLayerWorkTaskEnvironment taskEnvironment)
        {
            // Builds CopyVirtualDiskStep from the shared capture environment.
            return new CopyVirtualDiskStep(taskEnvironment);
        }

        /// <summary>
        /// See <see cref="ICaptureVirtualDiskAppLayerStepFactory.CreateWaitForCaptureVirtualDiskFromVirtualDiskStep(ICaptureVirtualDiskAppLayerWorkTaskEnvironment)"/>
        /// </summary>
        public ITaskStep CreateWaitForCaptureVirtualDiskFromVirtualDiskStep(ICaptureVirtualDiskAppLayerWorkTaskEnvironment taskEnvironment)
        {
            // Builds WaitForMountAndCaptureVitualDiskStep, whose name differs from the method
            // name.
            return new WaitForMountAndCaptureVitualDiskStep(taskEnvironment);
        }

        #endregion
        #region IResetRefCvdStepFactory

        /// <summary>
        /// See <see cref="IResetRefCvdStepFactory.CreateResetRefCvdStep(IResetRefCvdEnvironment)"/>
        /// </summary>
        public ITaskStep CreateResetRefCvdStep(IResetRefCvdEnvironment taskEnvironment)
        {
            // The only step in the reset group, built from IResetRefCvdEnvironment.
            return new ResetRefCvdStep(taskEnvironment);
        }

        #endregion

        #region IRunReportWorkTaskStepFactory

        /// <summary>
        /// Builds a RunReportStep from the report environment. Unlike its neighbours, it has no doc
        /// comment.
        /// </summary>
        public ITaskStep CreateRunReport(IRunReportEnvironment taskEnvironment)
        {
            return new RunReportStep(taskEnvironment);
        }

        #endregion

        #region IGenericStepsFactory

        /// <summary>
        /// See <see cref="IGenericStepsFactory.CreateWaitForConditionBecomeTrueStep(IWaitForConditionBecomeTrueEnvironment)"/>
        /// </summary>
        public ITaskStep CreateWaitForConditionBecomeTrueStep(IWaitForConditionBecomeTrueEnvironment taskEnvironment)
        {
            // Returns WaitForConditionBecomeTrueStep, built from its own environment interface.
            return new WaitForConditionBecomeTrueStep(taskEnvironment);
        }

        /// <summary>
        /// See <see cref="IGenericStepsFactory.CreateLoopInitializeStep(ILoopStepEnvironment)"/>
        /// </summary>
        public ITaskStep CreateLoopInitializeStep(ILoopStepEnvironment taskEnvironment)
        {
            // The initialize, condition-check and afterthought steps all take
            // ILoopStepEnvironment, so the same environment instance can be handed to each step of
            // one loop.
            return new InitializeLoopStep(taskEnvironment);
        }

        /// <summary>
        /// See <see cref="IGenericStepsFactory.CreateLoopConditionCheckStep(ILoopStepEnvironment)"/>
        /// </summary>
        public ITaskStep CreateLoopConditionCheckStep(ILoopStepEnvironment taskEnvironment)
        {
            // Builds CheckLoopConditionStep from the shared loop environment.
            return new CheckLoopConditionStep(taskEnvironment);
        }

        /// <summary>
        /// See <see cref="IGenericStepsFactory.CreateLoopAfterthoughtStep(ILoopStepEnvironment)"/>
        /// </summary>
        public ITaskStep CreateLoopAfterthoughtStep(ILoopStepEnvironment taskEnvironment)
        {
            // Builds LoopAfterthoughtStep from the same loop environment type.
            return new LoopAfterthoughtStep(taskEnvironment);
        }

        /// <summary>
        /// See <see cref="IGenericStepsFactory.CreateRescheduleTaskStep(IScheduleNextRunStepEnvironment)"/>
        /// </summary>
        public ITaskStep CreateRescheduleTaskStep(IScheduleNextRunStepEnvironment taskEnvironment)
        {
            // The method is named for rescheduling, but the class it builds is
            // ScheduleNextRunStep.
            return new ScheduleNextRunStep(taskEnvironment);
        }

        #endregion

        #region IDataIntegrityStepFactory

        /// <summary>
        /// See <see cref="IDataIntegrityStepFactory.CreateFindCandidatesForCvdIntegrityTasksStep"/>.
        /// </summary>
        public ITaskStep CreateFindCandidatesForCvdIntegrityTasksStep(IFindCandidatesForCvdIntegrityStepEnvironment taskEnvironment)
        {
            // The class built is FindCandidatesForCvdIntegrityStep; the word Tasks in the method
            // name has no counterpart in it.
            return new FindCandidatesForCvdIntegrityStep(taskEnvironment);
        }

        /// <summary>
        /// See <see cref="IDataIntegrityStepFactory.CreateMarkNotScannedCvdsTasksStep"/>.
        /// </summary>
        public ITaskStep CreateMarkNotScannedCvdsTasksStep(IMarkNotScannedCvdsStepEnvironment taskEnvironment)
        {
            // Returns MarkNotScannedCvdsStep, built from IMarkNotScannedCvdsStepEnvironment.
            return new MarkNotScannedCvdsStep(taskEnvironment);
        }

        /// <summary>
        /// See <see cref="IDataIntegrityStepFactory.CreateFindCandidatesForLightIntegrityScanStep"/>.
        /// </summary>
        public ITaskStep CreateFindCandidatesForLightIntegrityScanStep(IFindCandidatesForLightIntegrityStepEnvironment taskEnvironment)
        {
            // Returns FindCandidatesForLightIntegrityStep, the light-scan counterpart of the
            // candidate finder above.
            return new FindCandidatesForLightIntegrityStep(taskEnvironment);
        }

        /// <summary>
        /// See <see cref="IDataIntegrityStepFactory.CreateEnqueueCvdIntegrityTasksStep"/>.
        /// </summary>
        public ITaskStep CreateEnqueueCvdIntegrityTasksStep(IScheduleCvdIntegrityStepEnvironment taskEnvironment)
        {
            // An Enqueue method that builds ScheduleCvdIntegrityStep.
            return new ScheduleCvdIntegrityStep(taskEnvironment);
        }

        /// <summary>
        /// See <see cref="IDataIntegrityStepFactory.CreateEnqueueCvdLightIntegrityTasksStep"/>.
        /// </summary>
        public ITaskStep CreateEnqueueCvdLightIntegrityTasksStep(IScheduleLightIntegrityScanStepEnvironment taskEnvironment)
        {
            // The light-scan counterpart of CreateEnqueueCvdIntegrityTasksStep.
            return new ScheduleCvdLightIntegrityStep(taskEnvironment);
        }




        #endregion






        /// <summary>
        /// TStepEnvironment is unconstrained, so the compiler does not check that the argument
        /// suits the registered step. A mismatch is found only at run time, when no constructor of
        /// the mapped type accepts it.
        /// </summary>
        public ITaskStep CreateTaskStep<TStepEnvironment>(TaskState state, TStepEnvironment stepEnvironment)
        {
            // The indexer throws KeyNotFoundException for a state that no attributed type
            // registered. Activator then selects a public constructor that fits the argument's
            // runtime type. If that constructor throws, Activator wraps the exception in
            // TargetInvocationException. The cast throws InvalidCastException if the registered
            // type does not implement ITaskStep. For example, if a step class declares state S,
            // CreateTaskStep(S, env) returns a new instance of that class, built with env.
            return (ITaskStep)(Activator.CreateInstance(stepCtors[state], stepEnvironment));
        }

    }
}
