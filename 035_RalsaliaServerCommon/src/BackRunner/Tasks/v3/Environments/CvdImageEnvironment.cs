using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Events;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.Scanners;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.BiLessRebase;
using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
using Ralsalia.Server.Common.BackRunner.TaskSteps;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Ralsalia.Server.Common.Management.Server.Server.Validations;
using Ralsalia.Server.Common.MessageQueue;
using Ralsalia.Server.Common.Stores;

namespace Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments
{
    /// <summary>
    /// Environment of the tasks that work on one CVD and a layer: capturing a layer from a
    /// reference CVD (its files, as of an upload the task asks for, are copied with its manifest
    /// and its objects into the layer's folder on the CVD's volume, and the layer is made visible there),
    /// recording an app layer on a reference CVD's device before capturing it, laying a layer
    /// down in a new reference CVD, assigning a device to an existing CVD, and testing layer
    /// rules on a CVD (its original policy is given back once the layers are downloaded).
    /// </summary>
    public class CvdImageEnvironment : KeyedTaskEnvironment, IStatefulDeviceOperationsEnvironment, IStatelessDeviceOperationsEnvironment,
        IAssignDeviceStepEnvironment, IPrepareCvdForUploadStepEnvironment, IWaitForCvdToUploadStepEnvironment, ISetActionsOnCvdEnvironment,
        IWaitForLayerRecordingCompletionEnvironment, IWaitForConditionBecomeTrueEnvironment, IScannerEnvironment
    {
        public const string KeyCvdId = "CvdId";
        public const string KeyContainerId = "ContainerId";
        public const string KeyLayer = "Layer";
        public const string KeyAdded = "Added";
        public const string KeyRemoved = "Removed";
        public const string KeyDomain = "Domain";
        public const string KeyUserOnly = "UserOnly";
        public const string KeyPolicy = "Policy";
        private const string KeyDevices = "Devices";
        private const string KeyLastDone = "LastDone";

        public CvdImageEnvironment(IServerCommonEnvironment serverCommonEnvironment, ExecutionCallback onComplete)
            : base(serverCommonEnvironment, onComplete)
        {
        }

        public PvdId CvdId
        {
            get { return PvdId.Parse(taskState[KeyCvdId]); }
        }

        private ImageIdentifier Layer
        {
            get { return taskState[KeyLayer] == null ? null : ImageIdentifier.Parse(taskState[KeyLayer]); }
        }

        private Pvd GetCvd(ISession s)
        {
            Pvd cvd = ServerCommonEnvironment.CommonStorageOperations.GetCvdWithContainer(s, CvdId, false);
            if (cvd == null)
            {
                throw new TaskStepHandleableError(string.Format("Cvd {0} does not exist anymore.", CvdId));
            }
            return cvd;
        }

        #region Devices

        public IDeviceOperations DeviceOperations
        {
            get { return ServerCommonEnvironment.GetDeviceOperations(); }
        }

        /// <summary>
        /// A device assigned to a CVD takes the place of the device the CVD had.
        /// </summary>
        public StatelessDeviceOperation ActionType
        {
            get { return StatelessDeviceOperation.DisconnectAndRemove; }
        }

        public DeviceState[] OriginalContainersState
        {
            get { return SimpleSerializer.FromString(taskState[KeyDevices]).Select(DeviceState.Parse).ToArray(); }
            set { taskState[KeyDevices] = SimpleSerializer.ToString(value ?? new DeviceState[0]); }
        }

        /// <summary>
        /// The pending device is assigned to the CVD, which is set to get its layers (a new base
        /// layer, or its own, with app layers added and removed, each with a pending assignment),
        /// its domain, and, for a user-only restore, the user's data only; the device is woken.
        /// </summary>
        public void AssignDevice()
        {
            var common = ServerCommonEnvironment.CommonStorageOperations;
            var management = ServerCommonEnvironment.ManagementStorageOperations;
            var containerId = ContainerId.Parse(taskState[KeyContainerId]);
            Container device = ServerCommonEnvironment.Storage.RunUpdate(s =>
            {
                management.AssignContainer(s, containerId, CvdId);
                Pvd cvd = GetCvd(s);
                Task task = s.Get<Task>(TaskId.Id);
                var data = new CvdAssignmentData(cvd, common.GetCvdActualAppLayers(s, CvdId), common.GetCvdPendingAppLayers(s, CvdId),
                    Layer == null ? null : common.GetBaseImageByBiIdentifier(s, Layer, false), Layers(s, KeyAdded), Layers(s, KeyRemoved));
                management.SetCvdPendingLayers(s, cvd, data.DesiredBaseImage, data.DesiredLayers, cvd.PendingBiRulesId, new AssignBiFlags());
                if (!data.PassiveBaseLayer)
                {
                    management.CreateAssignmentAndCancelPrevious(s, cvd, data.DesiredBaseImage, task, AssignmentStatus.Pending);
                }
                foreach (BaseImage layer in data.EffectiveAddedLayers)
                {
                    management.CreateAssignment(s, cvd, layer, task, AssignmentStatus.Pending, AssignmentType.AppLayer | AssignmentType.AssignLayer);
                }
                foreach (BaseImage layer in data.EffectiveRemovedLayers)
                {
                    management.CreateAssignment(s, cvd, layer, task, AssignmentStatus.Pending, AssignmentType.AppLayer | AssignmentType.RemoveLayer);
                }
                if (taskState[KeyDomain] != null)
                {
                    cvd.DomainInfo = taskState[KeyDomain];
                }
                if (bool.Parse(taskState[KeyUserOnly] ?? "false"))
                {
                    common.SetActionFlags(cvd, ActionFlags.RestoreUserData);
                }
                return common.GetContainer(s, containerId);
            });
            new Management.Server.Server.TaskCreator(ServerCommonEnvironment, null).SendContainerMessage(new[] { device }, MessageType.WakeupDevice);
        }

        private IList<BaseImage> Layers(ISession s, string key)
        {
            return SimpleSerializer.FromString(taskState[key]).Select(id => ServerCommonEnvironment.CommonStorageOperations.GetBaseImageByBiIdentifier(s, ImageIdentifier.Parse(id), false)).ToList();
        }

        #endregion

        #region Uploads and recording

        public bool IsCvdObsolete
        {
            get { return false; }
        }

        public void ReportCvdNotFoundFailure(PvdId pvdId)
        {
            ServerCommonEnvironment.EventLogger.ReportAndLogEvent(null, pvdId.Id, null, null, EventSeverity.Critical,
                ServerEventMajorCode.CAPTURE_BI_FAILED, ServerEventMinorCode.NO_CVD, pvdId.ToString());
        }

        public ActionFlags? ActionToClear
        {
            get { return null; }
        }

        /// <summary>
        /// The CVD's device records the app layer the administrator installs.
        /// </summary>
        public ActionFlags? ActionToSet
        {
            get { return ActionFlags.LayerRecord; }
        }

        /// <summary>
        /// The layer a recording produced, the CVD's pending base image, is the one captured.
        /// </summary>
        public ImageIdentifier BiIdentifier
        {
            set { taskState[KeyLayer] = value == null ? null : value.ToString(); }
        }

        #endregion

        #region Copying between the CVD and the layer

        private Volume CvdVolume
        {
            get
            {
                Volume volume = ServerCommonEnvironment.Storage.RunQuery(s => ServerCommonEnvironment.CommonStorageOperations.GetVolume(s, CvdId));
                if (volume == null)
                {
                    throw new TaskStepHandleableError(string.Format("Cvd {0} and/or its volume do not exist anymore.", CvdId));
                }
                return volume;
            }
        }

        public Volume SourceVolume
        {
            get { return CvdVolume; }
        }

        private IFlatteningFileSystem CvdFiles
        {
            get
            {
                Volume volume = CvdVolume;
                Pvd cvd = ServerCommonEnvironment.Storage.RunQuery(s => GetCvd(s));
                IVolumeMounter mounter = ServerCommonEnvironment.VolumeMounter;
                return ServerCommonEnvironment.CvdAccessorCreator.CreateCvdAccessor(cvd, volume, mounter.MountDedupFileSystem(volume, true), mounter.MountDedupIndex(volume)).MachineFileSystem;
            }
        }

        private IFileSystem LayerFiles
        {
            get { return new MountedFileSystem(ServerCommonEnvironment.VolumeMounter.MountDedupFileSystem(CvdVolume), Layer.ConstructBiVersionPath()); }
        }

        /// <summary>
        /// Capturing copies the CVD's files into the layer's folder; laying a layer down copies the
        /// layer's files into the CVD's temporary area, committed afterwards.
        /// </summary>
        public IIterativeScanner Scanner
        {
            get
            {
                ManifestCopier copier;
                if (State == TaskState.CaptureLayer)
                {
                    IFlatteningFileSystem cvd = CvdFiles;
                    copier = new ManifestCopier(ManifestUtils.ReadManifest(cvd.GetArchiveOpener(null), "manifest"), cvd.GetCombinedFileOpener(), LayerFiles);
                }
                else
                {
                    IFileSystem layer = LayerFiles;
                    var opener = new CombinedFileOpener(layer, ServerCommonEnvironment.VolumeMounter.MountDedupIndex(CvdVolume));
                    copier = new ManifestCopier(ManifestUtils.ReadManifest(layer, "manifest"), opener, CvdFiles.GetTempFileSystem());
                }
                return new IterativeScanner(copier, copier, TaskBound);
            }
        }

        public string LastDone
        {
            get { return taskState[KeyLastDone]; }
            set { taskState[KeyLastDone] = value; }
        }

        #endregion

        #region Testing layer rules

        public string OnStartingStepMessage
        {
            get { return null; }
        }

        public string OnConditionNotSatisfiedMessage
        {
            get { return "Waiting for the CVD's layers to be downloaded."; }
        }

        public string OnConditionSatisfiedMessage
        {
            get { return null; }
        }

        public Func<bool> Condition
        {
            get
            {
                return () => ServerCommonEnvironment.Storage.RunQuery(s =>
                    ServerCommonEnvironment.ManagementStorageOperations.GetCvdsWithOngoingAssignmentsCount(s, new List<TaskId> { TaskId })) == 0;
            }
        }

        #endregion

        protected override TaskExecutionResult RunCustomAction(TaskState state)
        {
            var common = ServerCommonEnvironment.CommonStorageOperations;
            switch (state)
            {
                case TaskState.UpdateDbObjects:
                    // The captured layer takes the CVD's objects (its inventories...), and is kept on
                    // the CVD's volume and shown.
                    StaticUtils.CopyCvdObjects(CvdFiles, null, LayerFiles);
                    IManifest manifest = ManifestUtils.ReadManifest(LayerFiles, "manifest");
                    ServerCommonEnvironment.Storage.RunUpdate(s =>
                    {
                        BaseImage layer = common.GetBaseImageByBiIdentifier(s, Layer, true);
                        Volume volume = common.GetVolume(s, CvdId);
                        if (layer.Volumes.All(v => v.Id != volume.Id))
                        {
                            layer.Volumes.Add(volume);
                        }
                        layer.Path = Layer.ConstructBiVersionPath();
                        layer.FileCount = manifest.TotalFileCount;
                        layer.ByteCount = (long)manifest.TotalFileSize;
                        layer.Invisible = false;
                    });
                    break;
                case TaskState.SaveCvdProperties:
                    // The layer laid down is committed as the reference CVD's next version, with the
                    // layer as its base.
                    IFlatteningFileSystem cvdFiles = CvdFiles;
                    ServerCommonEnvironment.Storage.RunUpdate(s =>
                    {
                        Pvd cvd = GetCvd(s);
                        var version = new ImageVersion(cvd.MachineVersionMajor, cvd.MachineVersionMinor + 1);
                        cvdFiles.CommitWithoutArchiving(version);
                        cvd.MachineVersionMajor = version.Major;
                        cvd.MachineVersionMinor = version.Minor;
                        BaseImage layer = common.GetBaseImageByBiIdentifier(s, Layer, false);
                        cvd.PvdFileCount = layer.FileCount;
                        cvd.PvdByteCount = layer.ByteCount;
                        common.UpdateCvdActualLayers(s, CvdId, layer, new BaseImage[0]);
                    });
                    break;
                case TaskState.CleanDestination:
                    // The CVD goes back to its own policy after the rules were tried on it.
                    ServerCommonEnvironment.Storage.RunUpdate(s =>
                        ServerCommonEnvironment.ManagementStorageOperations.SetPolicy(s, CvdId, PolicyIdentifier.Parse(taskState[KeyPolicy]), true));
                    break;
                default:
                    return base.RunCustomAction(state);
            }
            return ServerCommonEnvironment.InProgress;
        }
    }
}
