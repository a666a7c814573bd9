using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Time;
using Ralsalia.Server.Common.BackRunner;
using Ralsalia.Server.Common.BackRunner.Scanners;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.BiLessRebase;
using Ralsalia.Server.Common.BackRunner.Tasks;
using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Ralsalia.Server.Common.Management.Server.BackRunner.v3.TaskSteps;
using Ralsalia.Server.Common.Management.Server.BackRunner.v3.TaskSteps.BiLessRebase;
using Ralsalia.Server.Common.Management.Server.Server;
using Ralsalia.Server.Common.Stores;

namespace Ralsalia.Server.Common.Management.Server.BackRunner.v3
{
    /// <summary>
    /// The environment of a BI-less rebase. The device's CVD (the original) is copied into a
    /// temporary reference CVD that the device uploads to; the copy is flattened and its content
    /// made a base image, which the original CVD is then assigned, and the base image and the copy
    /// are removed once the original has uploaded again. Each of the two CVDs has an environment
    /// of its own for the steps; both keep their data in the one saved state.
    /// </summary>
    public class BiLessRebaseEnvironment
    {
        private readonly IServerCommonEnvironment serverCommonEnvironment;
        private readonly ExecutionCallback onComplete;
        private readonly ITaskBound taskBound;
        private BiLessRebaseSerializableState taskState;
        private readonly CvdEnvironment originalCvdEnvironment;
        private readonly CvdEnvironment refCvdEnvironment;
        private long workTaskId;
        private IQueueStatus queueStatus;

        public BiLessRebaseEnvironment(IServerCommonEnvironment serverCommonEnvironment, ExecutionCallback onComplete, ITaskBound taskBound)
        {
            this.serverCommonEnvironment = serverCommonEnvironment;
            this.onComplete = onComplete;
            this.taskBound = taskBound;
            originalCvdEnvironment = new CvdEnvironment(this, false);
            refCvdEnvironment = new CvdEnvironment(this, true);
        }

        /// <summary>
        /// The data the task starts from: the device, the CVD it is rebased in, and the domain to
        /// join.
        /// </summary>
        public static string CreateTaskData(TaskId taskId, ContainerId containerId, PvdId cvdId, DomainInfo domainInfo)
        {
            return new BiLessRebaseSerializableState
            {
                taskId = taskId,
                state = TaskState.Starting,
                executionPath = MoveStateCode.MoveDefaultPath,
                containerId = containerId,
                originalCvdId = cvdId,
                domainInfo = domainInfo
            }.Serialize();
        }

        public void Deserialize(string data)
        {
            taskState = BiLessRebaseSerializableState.Deserialize(data);
        }

        public string Serialize()
        {
            return taskState.Serialize();
        }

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
            set { taskState.executionPath = value; }
        }

        public void SetWorkTaskId(long id)
        {
            workTaskId = id;
        }

        public void SetQueueStatus(IQueueStatus status)
        {
            queueStatus = status;
        }

        public CvdEnvironment GetOriginalCvdEnvironment()
        {
            return originalCvdEnvironment;
        }

        public CvdEnvironment GeTempRefCvdEnvironment()
        {
            return refCvdEnvironment;
        }

        private Volume Volume
        {
            get { return serverCommonEnvironment.Storage.RunQuery(s => serverCommonEnvironment.CommonStorageOperations.GetVolume(s, taskState.volumeId)); }
        }

        /// <summary>
        /// The steps of one of the two CVDs: the original or the temporary reference copy.
        /// </summary>
        public class CvdEnvironment : StepExecutionEventHandler, IExtractCvdPropertiesStepEnvironment, ICreateTempRefCvdStepEnvironment,
            IAttachCvdToWorkTaskStepEnvironment, IPrepareCvdForUploadStepEnvironment, IWaitForCvdToUploadStepEnvironment,
            IStatefulDeviceOperationsEnvironment, IStatelessDeviceOperationsEnvironment, IScannerEnvironment, ICreateBaseImageStepEnvironment,
            ICaptureLayerFromCvdStepEnvironment, IAssignDeviceStepEnvironment, ISetActionsOnCvdEnvironment, IRunCustomActionStepEnvironment,
            IGetCvdStepEnvironment
        {
            private readonly BiLessRebaseEnvironment owner;
            private readonly bool isReference;

            public CvdEnvironment(BiLessRebaseEnvironment owner, bool isReference)
                : base(owner.onComplete)
            {
                this.owner = owner;
                this.isReference = isReference;
            }

            private BiLessRebaseSerializableState TaskState
            {
                get { return owner.taskState; }
            }

            public IServerCommonEnvironment ServerCommonEnvironment
            {
                get { return owner.serverCommonEnvironment; }
            }

            public TaskId TaskId
            {
                get { return TaskState.taskId; }
            }

            public PvdId CvdId
            {
                get { return isReference ? TaskState.refCvdId : TaskState.originalCvdId; }
                set
                {
                    if (isReference)
                    {
                        TaskState.refCvdId = value;
                    }
                    else
                    {
                        TaskState.originalCvdId = value;
                    }
                }
            }

            public ContainerId ContainerId
            {
                get { return TaskState.containerId; }
            }

            public PolicyIdentifier PolicyIdentifier
            {
                get { return TaskState.policyIdentifier; }
                set { TaskState.policyIdentifier = value; }
            }

            public int VolumeId
            {
                get { return TaskState.volumeId; }
                set { TaskState.volumeId = value; }
            }

            public ImageIdentifier BiIdentifier
            {
                get { return TaskState.biIdentifier; }
                set { TaskState.biIdentifier = value; }
            }

            /// <summary>
            /// The reference copy is a temporary CVD, kept apart from the listed ones.
            /// </summary>
            public bool IsCvdObsolete
            {
                get { return isReference; }
            }

            public ICvdStore CvdStore
            {
                get { return ManagementEnvironment.CreateCvdStore(); }
            }

            public IManagementStorageOperations ManagementStorageOperations
            {
                get { return ServerCommonEnvironment.ManagementStorageOperations; }
            }

            public ITimeService TimeService
            {
                get { return ServerCommonEnvironment.TimeService; }
            }

            public IDeviceOperations DeviceOperations
            {
                get { return ServerCommonEnvironment.GetDeviceOperations(); }
            }

            public DeviceState[] OriginalContainersState
            {
                get { return isReference ? TaskState.refContainersState : TaskState.originalContainersState; }
                set
                {
                    if (isReference)
                    {
                        TaskState.refContainersState = value;
                    }
                    else
                    {
                        TaskState.originalContainersState = value;
                    }
                }
            }

            /// <summary>
            /// Devices are disconnected and marked to come back to the server for their new
            /// assignment.
            /// </summary>
            public StatelessDeviceOperation ActionType
            {
                get { return StatelessDeviceOperation.DisconnectAndMarkPendingAction; }
            }

            /// <summary>
            /// The original CVD's devices forget the base image they had: the CVD's own content
            /// is its base image now.
            /// </summary>
            public ActionFlags? ActionToSet
            {
                get { return ActionFlags.ForgetBootImage; }
            }

            public ActionFlags? ActionToClear
            {
                get { return null; }
            }

            public void ReportCvdNotFoundFailure(PvdId pvdId)
            {
                ServerCommonEnvironment.EventLogger.ReportAndLogEvent(EventSeverity.Critical, ServerEventMajorCode.RESTORE_CVD_FAILED,
                                                                      ServerEventMinorCode.TASK_INCOMPLETE, "CVD", pvdId.ToString());
            }

            /// <summary>
            /// The device goes back to the original CVD, with the new base image pending on it.
            /// </summary>
            public void AssignDevice()
            {
                ServerCommonEnvironment.Storage.RunUpdate(s =>
                {
                    ManagementStorageOperations.AssignContainer(s, ContainerId, CvdId);
                    ManagementStorageOperations.SetCvdObsoletePendingBaseImage(s, CvdId, BiIdentifier, new List<ImageIdentifier>(),
                        new AssignBiFlags { KeepDomainInfo = TaskState.domainInfo == null });
                });
            }

            /// <summary>
            /// The flattened copy's one layer becomes the base image's content.
            /// </summary>
            public ImageIdentifier CaptureLayer()
            {
                IFileSystem fileSystem = owner.serverCommonEnvironment.VolumeMounter.MountDedupFileSystem(SourceVolume);
                string head = MachineFileSystem().GetHead();
                fileSystem.MoveDir(StaticUtils.ConstructMachinePath(CvdId).ConcatPath(head), BiIdentifier.ConstructBiVersionPath());
                return BiIdentifier;
            }

            private IFlatteningFileSystem MachineFileSystem()
            {
                var volume = SourceVolume;
                return CvdAccessor.CreateMachineFileSystem(ServerCommonEnvironment, CvdId, volume,
                    ServerCommonEnvironment.VolumeMounter.MountDedupFileSystem(volume), ServerCommonEnvironment.VolumeMounter.MountDedupIndex(volume));
            }

            public IQueueStatus QueueStatus
            {
                get { return owner.queueStatus; }
            }

            public Volume SourceVolume
            {
                get { return owner.Volume; }
            }

            public string LastDone
            {
                get { return TaskState.lastDone; }
                set { TaskState.lastDone = value; }
            }

            /// <summary>
            /// Set by the task before each disk scanner state.
            /// </summary>
            public Func<IIterativeScanner> ScannerCreator { get; set; }

            public IIterativeScanner Scanner
            {
                get { return ScannerCreator(); }
            }

            public IIterativeScanner CreateFlattenScanner()
            {
                return new FlattenningScanner(MachineFileSystem(), owner.taskBound);
            }

            public IIterativeScanner CreateMoveCvdScanner()
            {
                return ServerCommonEnvironment.CreateOnVolumeMover(SourceVolume, owner.taskBound, CvdId.ConstructCvdPath(),
                    StaticUtils.ConstructCvdTmpPath(owner.workTaskId, CvdId));
            }

            public IIterativeScanner CreateRemoveCvdScanner()
            {
                return ServerCommonEnvironment.CreateCvdRemover(SourceVolume, CvdId, owner.taskBound, true, owner.workTaskId);
            }

            public IIterativeScanner CreateMoveBiScanner()
            {
                return ServerCommonEnvironment.CreateOnVolumeMover(SourceVolume, owner.taskBound, BiIdentifier.ConstructBiVersionPath(), BiTempPath);
            }

            public IIterativeScanner CreateRemoveBiScanner()
            {
                var fileSystem = ServerCommonEnvironment.VolumeMounter.MountDedupFileSystemOverrideRemoving(SourceVolume);
                return new OneCallScanner(queueStatus =>
                {
                    if (fileSystem.IsDir(BiTempPath))
                    {
                        RemoveFolder(fileSystem, BiTempPath, queueStatus);
                    }
                });
            }

            /// <summary>
            /// Each file is deleted as a data file, so its data entry loses the reference, then
            /// each folder.
            /// </summary>
            private static void RemoveFolder(IFileSystem fileSystem, string path, IQueueStatus queueStatus)
            {
                foreach (FileEntryInfo entry in fileSystem.EnumerateDirectoryContents(path))
                {
                    queueStatus.ThrowIfShouldStop();
                    string entryPath = path.ConcatPath(entry.Name);
                    if (entry.IsDir)
                    {
                        RemoveFolder(fileSystem, entryPath, queueStatus);
                    }
                    else
                    {
                        fileSystem.DeleteFile(new FileProperties { path = entryPath, type = FileType.PlainData });
                    }
                }
                fileSystem.DeleteDir(FileProperties.DiskOnly(path), false);
            }

            private string BiTempPath
            {
                get { return StaticUtils.ConstructTaskTempStorageLocation(owner.workTaskId).ConcatPath(BiIdentifier.ConstructBiVersionPath()); }
            }

            /// <summary>
            /// Set by the task before the base image is deleted.
            /// </summary>
            public Func<TaskExecutionResult> CustomAction { get; set; }

            public string OnStartingStepMessage
            {
                get { return null; }
            }

            public string OnSuccessMessage
            {
                get { return null; }
            }

            public TaskExecutionResult ActionOnDeleteBaseImage()
            {
                if (BiIdentifier != null)
                {
                    var baseImage = ServerCommonEnvironment.Storage.RunQuery(s =>
                        ServerCommonEnvironment.CommonStorageOperations.GetBaseImageByBiIdentifier(s, BiIdentifier, true));
                    if (baseImage != null)
                    {
                        ManagementStorageOperations.RemoveBaseImageVersion(baseImage);
                    }
                }
                return ServerCommonEnvironment.InProgress;
            }
        }
    }
}
