/*
 * Holds the persisted state of a driver-import task and gives the task steps what they need: a
 * wait condition, a scanner for the current state, progress figures and a source volume.
 * Deserialize fills the state object and Serialize writes it back; every property and callback
 * reads or changes that one object, so Deserialize must run before anything else touches it. In
 * EnumerateEntries the scanner only counts INF files and adds each iteration's count to
 * totalInfCount. In Resume and CopyFilesToTarget it imports drivers and adds to currInfCount. The
 * progress formatter reads both counters back through UpdateProgressCallback.
 */
namespace Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments
{
    using System;
    using System.Collections.Generic;
    using Ralsalia.Common;
    using Ralsalia.Common.DesktopUtils;
    using Ralsalia.Common.FileSystem;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Common.Signatures;
    using Ralsalia.Server.Common.BackRunner.Drivers;
    using Ralsalia.Server.Common.BackRunner.Scanners;
    using Ralsalia.Server.Common.BackRunner.TaskEnvironments;
    using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
    using Ralsalia.Server.Common.BackRunner.TaskSteps;
    using Ralsalia.Server.Common.Environments;

    public class ImportDriversEnvironment : StepExecutionEventHandler, IWaitForConditionBecomeTrueEnvironment, IScannerEnvironment
    {
        /// <summary>
        /// Only EnumerateEntries, Resume and CopyFilesToTarget have entries. Reading Scanner in any
        /// other state throws KeyNotFoundException.
        /// </summary>
        private static readonly IDictionary<TaskState, Func<ImportDriversEnvironment, IIterativeScanner>> scannerCreationAction;
        /// <summary>
        /// Null until Deserialize runs; all state properties dereference it.
        /// </summary>
        private ImportDriversSerializedState taskState;

        /// <summary>
        /// Assigned by the work task when a run starts; it is passed to the importer scanner and
        /// used as the key of the Condition query.
        /// </summary>
        public long serializedId;

        private ITaskProgressFormater internalProgressFormater;

        static ImportDriversEnvironment()
        {
            scannerCreationAction = new Dictionary<TaskState, Func<ImportDriversEnvironment, IIterativeScanner>>();
            FillScannerCreationAction();
        }

        private static void FillScannerCreationAction()
        {
            // Each entry builds a new scanner chain from the current taskState on every read of
            // Scanner, so no scanner is cached between reads.
            scannerCreationAction.Add(TaskState.EnumerateEntries, obj => obj.CreateInfCounter());
            scannerCreationAction.Add(TaskState.Resume, obj => obj.CreateDriverImporter());
            scannerCreationAction.Add(TaskState.CopyFilesToTarget, obj => obj.CreateDriverImporter());
        }

        public ImportDriversEnvironment(IServerCommonEnvironment serverCommonEnvironment, ExecutionCallback onComplete)
            : base(onComplete)
        {
            ServerCommonEnvironment = serverCommonEnvironment;
        }

        public void Deserialize(string data)
        {
            taskState = new TaskSerializedStateToLatestUpgrader().SafeDeserializeImportDriversFromPreviousVersion(data);
        }

        public string Serialize()
        {
            return taskState.Serialize();
        }

        public IServerCommonEnvironment ServerCommonEnvironment { get; private set; }

        public ITaskProgressFormater ProgressFormater
        {
            get
            {
                // Created once on first read, so every caller shares one formatter and one bound
                // UpdateProgressCallback.
                if (internalProgressFormater == null)
                {
                    internalProgressFormater = new ContinuousTaskProgress(new TaskProgress(), UpdateProgressCallback);
                }

                return internalProgressFormater;
            }
        }

        public IIterativeScanner Scanner
        {
            get
            {
                return scannerCreationAction[State](this);
            }
        }

        private IIterativeScanner CreateInfCounter()
        {
            // A view of the NAS file system mounted at sourceRoot, so scanning is confined to the
            // import source.
            IReadOnlyFileSystem fsView = new MountedFileSystem(ServerCommonEnvironment.GlobalNasFileSystem, taskState.sourceRoot);
            IScanLister driversScanner = new InfScanLister(fsView, taskState.sourceRoot);
            // A no-op event handler: this pass only counts INF files and takes no action per file.
            IScanEventHandler infWriteback = new NoActionScanner();
            IIterativeScanner scanEventHandler = new IterativeScanner(infWriteback, driversScanner, TaskBound);
            // The wrapper feeds StoreTotalInfCount, which adds counts into taskState so the total
            // is kept when the state is serialized.
            return new WriteBackScanner(scanEventHandler, StoreTotalInfCount);
        }

        [PublicForTestPurposes]
        public void StoreTotalInfCount(long doneOnLastIteration)
        {
            // Accumulates rather than overwrites: iterations reporting 40 and then 25 leave
            // totalInfCount at 65.
            taskState.totalInfCount += doneOnLastIteration;
        }

        private IIterativeScanner CreateDriverImporter()
        {
            IReadOnlyFileSystem fsView = new MountedFileSystem(ServerCommonEnvironment.GlobalNasFileSystem, taskState.sourceRoot);

            var driverScanner = new ImportDriverScanner(
                ServerCommonEnvironment,
                fsView,
                new InfSignatureCalc(ServerCommonEnvironment.GlobalNasFileSystem),
                new DriverParser(new InfParser(), ServerCommonEnvironment.GlobalNasFileSystem),
                taskState,
                GenerateNewLogicalId,
                serializedId);
            // The import scanner serves as both the event handler and the lister.
            IIterativeScanner scanEventHandler = new IterativeScanner(driverScanner, driverScanner, TaskBound);
            return new WriteBackScanner(scanEventHandler, StoreInfProgress);
        }

        [PublicForTestPurposes]
        public void StoreInfProgress(long doneOnLastIteration)
        {
            // Same accumulation as the total: currInfCount grows by each iteration's count and
            // feeds the progress ratio.
            taskState.currInfCount += doneOnLastIteration;
        }

        [PublicForTestPurposes]
        public void UpdateProgressCallback(ref long currInfCount, ref long totalInfCount)
        {
            // Copies the persisted counters into the formatter's ref arguments; with 30 of 120
            // INFs done, it receives 30 and 120.
            currInfCount = taskState.currInfCount;
            totalInfCount = taskState.totalInfCount;
        }

        private Signature GenerateNewLogicalId(string basePath)
        {
            // The new signature and base path are stored in taskState, so a serialized and resumed
            // task keeps the same logical id.
            taskState.logicalId = ServerCommonEnvironment.RandomGenerator.NextSignature();
            taskState.logicalBasePath = basePath;
            return taskState.logicalId;
        }

        public IQueueStatus QueueStatus { get; set; }

        public Volume SourceVolume
        {
            get
            {
                // Builds a new synthetic volume on each read, pointing at sourceRoot and marked
                // mounted and accepting, with zero capacity, free space and id.
                return new Volume
                {
                    Name = "Driver Library source",
                    Description = "External Driver Library source",
                    Path = taskState.sourceRoot,
                    Capacity = 0,
                    FreeSpace = 0,
                    State = VolumeState.Mounted,
                    Id = 0,
                    UserState = VolumeUserState.Accepting
                };
            }
        }

        /// <summary>
        /// Scanners read this bound when they are created, so a replacement reaches only the
        /// scanners built after it is set.
        /// </summary>
        public ITaskBound TaskBound { private get; set; }

        public TaskId TaskId
        {
            get
            {
                return taskState.taskId;
            }
        }

        public TaskState State
        {
            get
            {
                return taskState.state;
            }

            set
            {
                taskState.state = value;
            }
        }

        public string LastDone
        {
            get
            {
                // LastDone is stored in the lastCopied field of the serialized state.
                return taskState.lastCopied;
            }

            set
            {
                taskState.lastCopied = value;
            }
        }

        public string OnStartingStepMessage
        {
            get
            {
                return "Checking no other import-driver tasks are running.";
            }
        }

        public string OnConditionNotSatisfiedMessage
        {
            get
            {
                return "Task in being postponed until previous import-driver tasks complete.";
            }
        }

        public string OnConditionSatisfiedMessage
        {
            get
            {
                return "No running import-driver tasks found. Proceeding to copy step.";
            }
        }

        public Func<bool> Condition
        {
            get
            {
                // Each call of the returned delegate runs a new storage query keyed by
                // serializedId, so the answer reflects the database at the time of the check.
                return () => ServerCommonEnvironment.Storage.RunQuery(session => ServerCommonEnvironment.CommonStorageOperations.ShouldImportDriversTaskExecute(session, serializedId));
            }
        }
    }
}
