using System;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner;
using Ralsalia.Server.Common.BackRunner.Scanners;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.RevertToSnapshot;
using Ralsalia.Server.Common.BackRunner.Tasks;
using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Ralsalia.Server.Common.Management.Server.BackRunner.v3.TaskSteps;
using Ralsalia.Server.Common.Stores;

namespace Ralsalia.Server.Common.Management.Server.BackRunner.v3
{
    /// <summary>
    /// The environment of a CVD's revert to one of its snapshots. The difference between the CVD
    /// now and the snapshot is written to the task's temporary storage; the snapshot's files, and
    /// the deletion of what it did not hold, are staged as a new layer with the snapshot's CVD
    /// objects, and the layer is committed after the current state is kept as a snapshot itself.
    /// What must survive a restart is the first-commit RevertCvdSerializedState.
    /// </summary>
    public class RevertCvdEnvironment : StepExecutionEventHandler, IStatefulDeviceOperationsEnvironment, ISetActionsOnCvdEnvironment,
        IRunCustomActionStepEnvironment, IScannerEnvironment, ICalculateDeltaManifestEnvironment, ILoadManifestStatisticsEnvironment,
        IPushCvdPropertiesEnvironment, ICommitLayerEnvironment, IUpdateDatabaseObjectsEnvironment
    {
        private const string KeyCvdId = "CvdId";
        private const string KeyInfo = "Info";
        private const string KeyId = "Id";
        private const string KeyCurrentState = "CurrentState";
        private const string KeyOriginalContainersState = "OriginalContainersState";
        private const string KeySystemOnly = "SystemOnly";
        private const string KeyLastDone = "LastDone";
        private const string KeyPreRevertVersion = "PreRevertVersion";
        private const string KeyPreRevertUploadTime = "PreRevertUploadTime";
        private const string KeyDomainInfo = "DomainInfo";
        private const string DeltaManifestName = "revert.manifest";

        private readonly IVolumeMounter volumeMounter;
        private readonly ITaskBound taskBound;
        private RevertCvdSerializedState taskState;
        private Volume volume;
        private IFlatteningFileSystem flatteningFileSystem;

        public RevertCvdEnvironment(IServerCommonEnvironment serverCommonEnvironment, IVolumeMounter volumeMounter, ITaskBound taskBound,
                                    ExecutionCallback onComplete)
            : base(onComplete)
        {
            ServerCommonEnvironment = serverCommonEnvironment;
            this.volumeMounter = volumeMounter ?? serverCommonEnvironment.VolumeMounter;
            this.taskBound = taskBound;
        }

        /// <summary>
        /// The saved form of a revert's state.
        /// </summary>
        public static string Serialize(RevertCvdSerializedState state)
        {
            return SimpleSerializer.EncodeParameters(new System.Collections.Generic.Dictionary<string, object>
            {
                { KeyCvdId, state.CvdId },
                { KeyInfo, XmlUtils.XmlSerializeObjectToString(state.Info) },
                { KeyId, state.Id },
                { KeyCurrentState, (int)state.CurrentState },
                { KeyOriginalContainersState, SimpleSerializer.ToString(state.OriginalContainersState ?? new DeviceState[0]) },
                { KeySystemOnly, state.SystemOnly },
                { KeyLastDone, state.LastDone },
                { KeyPreRevertVersion, state.PreRevertVersion },
                { KeyPreRevertUploadTime, state.PreRevertUploadTime.Ticks },
                { KeyDomainInfo, state.DomainInfo == null ? null : XmlUtils.XmlSerializeObjectToString(state.DomainInfo) }
            });
        }

        public void Deserialize(string data)
        {
            var parameters = SimpleSerializer.DecodeParameters(data);
            taskState = new RevertCvdSerializedState
            {
                CvdId = PvdId.Parse(parameters[KeyCvdId]),
                Info = XmlUtils.XmlDeserializeFromString<ExtendedArchiveInfo>(parameters[KeyInfo]),
                Id = string.IsNullOrEmpty(parameters[KeyId]) ? null : TaskId.Parse(parameters[KeyId]),
                CurrentState = (TaskState)int.Parse(parameters[KeyCurrentState]),
                OriginalContainersState = SimpleSerializer.FromString(parameters[KeyOriginalContainersState]).Select(DeviceState.Parse).ToArray(),
                SystemOnly = bool.Parse(parameters[KeySystemOnly]),
                LastDone = string.IsNullOrEmpty(parameters[KeyLastDone]) ? null : parameters[KeyLastDone],
                PreRevertVersion = string.IsNullOrEmpty(parameters[KeyPreRevertVersion]) ? null : ImageVersion.Parse(parameters[KeyPreRevertVersion]),
                PreRevertUploadTime = new DateTime(long.Parse(parameters[KeyPreRevertUploadTime]), DateTimeKind.Utc),
                DomainInfo = string.IsNullOrEmpty(parameters[KeyDomainInfo]) ? null : XmlUtils.XmlDeserializeFromString<DomainInfo>(parameters[KeyDomainInfo])
            };
            // The XML form keeps no empty array: a snapshot without app layers comes back with none.
            taskState.Info.Layers = taskState.Info.Layers ?? new ImageIdentifier[0];
        }

        public string Serialize()
        {
            return Serialize(taskState);
        }

        public IServerCommonEnvironment ServerCommonEnvironment { get; private set; }

        public IQueueStatus QueueStatus { get; set; }

        public TaskId TaskId
        {
            get { return taskState.Id; }
        }

        public TaskState State
        {
            get { return taskState.CurrentState; }
            set { taskState.CurrentState = value; }
        }

        public PvdId CvdId
        {
            get { return taskState.CvdId; }
        }

        public ExtendedArchiveInfo ArchiveInfo
        {
            get { return taskState.Info; }
        }

        /// <summary>
        /// The snapshot as the CVD's file system names it.
        /// </summary>
        public ArchiveInfo ReducedArchiveInfo
        {
            get { return new ArchiveInfo(ArchiveInfo.MachineVersion, ArchiveInfo.ArchiveTime); }
        }

        public bool RestoreSystemOnly
        {
            get { return taskState.SystemOnly; }
        }

        public DomainInfo DomainInfo
        {
            get { return taskState.DomainInfo; }
        }

        public DeviceState[] OriginalContainersState
        {
            get { return taskState.OriginalContainersState; }
            set { taskState.OriginalContainersState = value; }
        }

        public IDeviceOperations DeviceOperations
        {
            get { return ServerCommonEnvironment.GetDeviceOperations(); }
        }

        public Volume SourceVolume
        {
            get
            {
                return volume ?? (volume = ServerCommonEnvironment.Storage.RunQuery(s => ServerCommonEnvironment.CommonStorageOperations.GetVolume(s, CvdId)));
            }
        }

        public IFlatteningFileSystem FlatteningFileSystem
        {
            get
            {
                return flatteningFileSystem ?? (flatteningFileSystem = CvdAccessor.CreateMachineFileSystem(ServerCommonEnvironment, CvdId, SourceVolume,
                    volumeMounter.MountDedupFileSystem(SourceVolume), volumeMounter.MountDedupIndex(SourceVolume)));
            }
        }

        public string LastDone
        {
            get { return taskState.LastDone; }
            set { taskState.LastDone = value; }
        }

        #region Device modes and action flags

        /// <summary>
        /// The devices restore the CVD once it is reverted; a system-only revert keeps the user
        /// data.
        /// </summary>
        public ActionFlags? ActionToSet
        {
            get { return RestoreSystemOnly ? ActionFlags.RestoreInProgress | ActionFlags.RestoreSystemOnly : ActionFlags.RestoreInProgress; }
        }

        public ActionFlags? ActionToClear
        {
            get { return RestoreSystemOnly ? (ActionFlags?)null : ActionFlags.RestoreSystemOnly; }
        }

        #endregion

        #region Scanners

        /// <summary>
        /// Set by the task before each disk scanner state.
        /// </summary>
        public Func<IIterativeScanner> ScannerCreator { get; set; }

        public IIterativeScanner Scanner
        {
            get { return ScannerCreator(); }
        }

        private long SerializedId
        {
            get { return TaskId == null ? 0 : TaskId.Id; }
        }

        private string DeltaManifestPath
        {
            get { return StaticUtils.ConstructCvdTmpPath(SerializedId, CvdId).ConcatPath(DeltaManifestName); }
        }

        /// <summary>
        /// What an earlier run left, in the task's temporary storage and in the CVD's staging
        /// area, is removed.
        /// </summary>
        public IIterativeScanner ScannerCreatorOnRemoveCvdTemporaryStorage()
        {
            IIterativeScanner remover = ServerCommonEnvironment.CreateCvdRemover(SourceVolume, CvdId, taskBound, true, SerializedId);
            return new OneCallScanner(queueStatus =>
            {
                FlatteningFileSystem.FullClearTemp();
                remover.Scan(null, queueStatus);
            });
        }

        /// <summary>
        /// Each entry of the difference is staged: the snapshot's files and folders by their data
        /// and metadata, and what the snapshot did not hold marked deleted.
        /// </summary>
        public IIterativeScanner ScannerCreatorOnCopyFilesToTarget()
        {
            return new OneCallScanner(queueStatus =>
            {
                IStagingArea staging = FlatteningFileSystem.GetStagingArea();
                using (IDeleteMarker deleteMarker = ((IDeleteMarkerSupplier)FlatteningFileSystem).CreateDeleteMarker())
                {
                    foreach (ManifestNode node in ManifestUtils.GetBinaryStreamingManifest(VolumeFileSystem, DeltaManifestPath))
                    {
                        queueStatus.ThrowIfShouldStop();
                        if (node.Operation == ManifestOperation.Delete)
                        {
                            deleteMarker.MarkFileForDeletion(node.Path);
                        }
                        else if (node is FileEntry)
                        {
                            staging.PreserveData(node.Path, ((FileEntry)node).DataSignature);
                            staging.PreserveFileMeta(node.Path, node.MetaSignature);
                        }
                        else
                        {
                            staging.PreserveDirMeta(node.Path, node.MetaSignature);
                        }
                    }
                    deleteMarker.MarkFinalize();
                }
            });
        }

        /// <summary>
        /// The snapshot's CVD objects (inventories, certificates, minimal sets), manifest and cvd.info
        /// go with the new layer, as an upload's go with its layer, so they become the CVD's current
        /// ones. A snapshot may hold no cvd.info, as the task's reading of it allows.
        /// </summary>
        public IIterativeScanner ScannerCreatorOnSetCvdObjects()
        {
            return new OneCallScanner(queueStatus =>
                StaticUtils.CopyCvdObjects(FlatteningFileSystem, ReducedArchiveInfo, FlatteningFileSystem.GetTempFileSystem(), "manifest", "cvd.info"));
        }

        private IFileSystem VolumeFileSystem
        {
            get { return volumeMounter.MountDedupFileSystem(SourceVolume); }
        }

        #endregion

        #region Manifests

        public IStreamingManifest GetOldManifest()
        {
            return ManifestUtils.GetBinaryStreamingManifest(FlatteningFileSystem.GetLayeredFileOpener(), "manifest");
        }

        public IStreamingManifest GetNewManifest()
        {
            return LoadManifest();
        }

        public IStreamingManifest LoadManifest()
        {
            return ManifestUtils.GetBinaryStreamingManifest(FlatteningFileSystem.GetArchiveOpener(ReducedArchiveInfo), "manifest");
        }

        public IStreamingWriteManifest CreateDeltaManifest()
        {
            return new BinaryStreamingWriteManifest(VolumeFileSystem, DeltaManifestPath);
        }

        public void DeltaForUploadManifest(IStreamingWriteManifest result, IStreamingManifest lhs, IStreamingManifest rhs)
        {
            ManifestOperations.DeltaForUploadManifest(result, lhs, rhs);
        }

        public long TotalFileCount { get; set; }

        public long TotalBytes { get; set; }

        public long TotalEfsBytes { get; set; }

        public long TotalEfsFileCount { get; set; }

        #endregion

        #region Database

        public ImageVersion PreRevertCvdVersion
        {
            get { return taskState.PreRevertVersion; }
            set { taskState.PreRevertVersion = value; }
        }

        public DateTime PreRevertCvdUploadTime
        {
            get { return taskState.PreRevertUploadTime; }
            set { taskState.PreRevertUploadTime = value; }
        }

        /// <summary>
        /// Read from the snapshot by the task before the database is updated.
        /// </summary>
        public CvdObjects CvdObjects { get; set; }

        public bool ArchiveHasMinimalSet { get; set; }

        /// <summary>
        /// The version the storage works out (the CVD's major, the snapshot's minor) is the one the
        /// CVD takes.
        /// </summary>
        public ImageVersion GetNewVersion(ImageVersion oldVersion)
        {
            return oldVersion;
        }

        #endregion

        #region Drivers

        public string OnStartingStepMessage
        {
            get { return null; }
        }

        public string OnSuccessMessage
        {
            get { return null; }
        }

        /// <summary>
        /// A CVD that takes its drivers from the driver library syncs them again as of now, since
        /// the snapshot's drivers may be older.
        /// </summary>
        public Func<TaskExecutionResult> CustomAction
        {
            get
            {
                return () =>
                {
                    ServerCommonEnvironment.Storage.RunUpdate(s =>
                    {
                        var cvd = ServerCommonEnvironment.CommonStorageOperations.GetCvd(s, CvdId);
                        if (cvd != null && cvd.PendingDrivers.HasValue)
                        {
                            cvd.ActionFlags = ActionFlagsUtility.AddFlags(cvd.ActionFlags, ActionFlags.ACTION_FLAGS_DRIVER_LIBRARY_SYNC);
                            cvd.PendingDrivers = DateTime.UtcNow;
                        }
                    });
                    return ServerCommonEnvironment.InProgress;
                };
            }
        }

        #endregion
    }
}
