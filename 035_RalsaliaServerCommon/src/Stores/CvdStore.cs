namespace Ralsalia.Server.Common.Stores
{
    using System.Collections.Generic;
    using System.Linq;
    using NHibernate;
    using Ralsalia.Common;
    using Ralsalia.Common.Events;
    using Ralsalia.Common.Logger;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Server.Common.Database;
    using Ralsalia.Server.Common.Environments;
    using Ralsalia.Server.Common.Management.Server.Server;
    using Ralsalia.Server.Common.Management.Server.Server.Modules;
    using Ralsalia.Server.Common.MessageQueue;

    /// <summary>
    /// Creates, assigns and removes CVDs in the database; what a server must do on the storage
    /// (restore to a device, rebase, remove the CVD's files) runs as a work task under a task the
    /// administrator sees. A new CVD takes the given policy, base layer and app layers (as pending
    /// assignments) on the given volume, or on the default volume when none is given.
    /// </summary>
    public class CvdStore : ICvdStore
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(CvdStore));

        private readonly IServerCommonEnvironment environment;
        private readonly IManagementEnvironment management;
        private readonly ElementNameUtil names;

        public CvdStore(IServerCommonEnvironment environment, IManagementEnvironment management)
        {
            this.environment = environment;
            this.management = management;
            names = new ElementNameUtil(environment);
        }

        private IStorage Storage
        {
            get { return environment.Storage; }
        }

        private IManagementStorageOperations Operations
        {
            get { return environment.ManagementStorageOperations; }
        }

        private ICommonStorageOperations CommonOperations
        {
            get { return environment.CommonStorageOperations; }
        }

        private ISimpleValidations Validate
        {
            get { return management.CreateSimpleValidations(); }
        }

        public Task RemoveCvds(IList<PvdId> pvdIds, bool isReference)
        {
            IList<Pvd> cvds = Storage.RunQuery(s => Operations.GetCvdsWithContainers(s, pvdIds));
            Validate.ValidateCvdsExists(pvdIds, cvds, ServerEventMajorCode.REMOVE_CVD_FAILED);
            cvds = Validate.ValidateCvdsOfType(cvds, isReference, pvdIds.Count, ServerEventMajorCode.REMOVE_CVD_FAILED);
            Task task = management.GetTaskMonitor().CreateTask(names.CvdListDetails(cvds), TaskName.RemoveCvd);
            management.CreateTaskCreator().RemoveCvds(cvds.Select(c => c.PvdId).ToList(), task);
            return task;
        }

        /// <summary>
        /// For CVDs no server holds files of yet (a provisioning that was cancelled): they are marked
        /// for removal, their assignments cancelled and their devices set free, in the caller's
        /// unit of work.
        /// </summary>
        public void TaskLessRemoveCvds(IList<PvdId> pvdIds)
        {
            Storage.RunUpdate(s =>
                {
                    CommonOperations.MarkCvdsForRemoval(s, pvdIds, true);
                    foreach (PvdId pvdId in pvdIds)
                    {
                        CommonOperations.RemoveCvd(s, pvdId);
                    }
                });
        }

        /// <summary>
        /// The device, pending, takes the CVD: it is restored with the CVD (and the given layer
        /// changes), or, with forceUpload, its own system is uploaded into the CVD.
        /// </summary>
        public Task AssignContainerToAnExistingCvd(ContainerId deviceId, PvdId cvdId, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayerIds,
                                                   IList<ImageIdentifier> removedLayerIds, bool reference, DomainInfo domainInfo, bool uOnly,
                                                   CertificateBundle certificateBundle, bool forceUpload)
        {
            const ServerEventMajorCode majorCode = ServerEventMajorCode.ASSIGN_DEVICE_FAILED;
            Container container = Storage.RunQuery(s => CommonOperations.GetContainerWithObjects(s, deviceId));
            Validate.DeviceExists(container, deviceId, majorCode);
            Pvd cvd = Storage.RunQuery(s => CommonOperations.GetCvdWithContainer(s, cvdId));
            Validate.ValidateCvdNotNull(cvdId, cvd, majorCode);
            Validate.ValidateCvdOfType(cvd, reference, majorCode);
            IAssignmentCompatibilityVerifier verifier = management.GetAssignmentCompatibilityVerifier();
            if (forceUpload)
            {
                verifier.VerifyAction(() => verifier.ValidateForceUploadPendingAssignmentDevice(cvd, container, certificateBundle), majorCode);
            }
            else
            {
                Validate.ValidateDeviceIsPending(container, majorCode);
                verifier.VerifyAction(() => verifier.ValidateRestore(cvd, container, domainInfo, uOnly, certificateBundle, false), majorCode);
            }
            Task task = management.GetTaskMonitor().CreateTask(names.CvdDetails(cvdId, cvd), TaskName.AssignDevice);
            management.CreateTaskCreator().AssignContainer(cvdId, deviceId, task, biIdentifier, addedLayerIds, removedLayerIds, domainInfo, uOnly);
            return task;
        }

        public Task BiLessRebase(ContainerId containerId, PvdId pvdId, DomainInfo domainInfo, CertificateBundle certificateBundle)
        {
            const ServerEventMajorCode majorCode = ServerEventMajorCode.RESTORE_CVD_FAILED;
            Container container = Storage.RunQuery(s => CommonOperations.GetContainerWithObjects(s, containerId));
            Validate.DeviceExists(container, containerId, majorCode);
            Pvd cvd = Storage.RunQuery(s => CommonOperations.GetCvdWithContainer(s, pvdId));
            Validate.ValidateCvdNotNull(pvdId, cvd, majorCode);
            management.GetAssignmentCompatibilityVerifier().VerifyBiLessRebaseAssignmentCompatibility(cvd, container, domainInfo, majorCode,
                                                                                                     ServerEventMinorCode.VALIDATION_FAILED, new[] { pvdId.ToString() }, certificateBundle);
            Task task = management.GetTaskMonitor().CreateTask(names.CvdDetails(pvdId, cvd), TaskName.AssignDevice);
            management.CreateTaskCreator().BiLessRebase(task, containerId, pvdId, domainInfo);
            return task;
        }

        public PvdId AutoCreateCvd(ContainerId containerId, PolicyIdentifier policyIdentifier, ImageIdentifier biIdentifier, IList<ImageIdentifier> layers, int volumeId)
        {
            return CreateCvds(new[] { containerId }, policyIdentifier, biIdentifier, layers, volumeId, false, ActionFlags.None, ServerEventMajorCode.ASSIGN_DEVICE_FAILED)
                .Single().CvdId;
        }

        public IList<CvdDevicePair> AssignContainersToNewCvds(IList<ContainerId> containerIds, PolicyIdentifier policyIdentifier, ImageIdentifier biIdentifier,
                                                              IList<ImageIdentifier> layers, int volumeId, bool isReference, ActionFlags actionFlags,
                                                              ServerEventMajorCode serverEventMajorCode)
        {
            return CreateCvds(containerIds, policyIdentifier, biIdentifier, layers, volumeId, isReference, actionFlags, serverEventMajorCode);
        }

        /// <summary>
        /// The reference CVD a device's system is captured into.
        /// </summary>
        public PvdId TemporaryAssignContainerToNewRefCvd(ContainerId containerId, PolicyIdentifier policyIdentifier, int volumeId)
        {
            return CreateCvds(new[] { containerId }, policyIdentifier, null, null, volumeId, true, ActionFlags.None, ServerEventMajorCode.CAPTURE_BI_FAILED)
                .Single().CvdId;
        }

        /// <summary>
        /// Each device, pending and not rejected, gets a new CVD; its server is asked to wake it so
        /// it starts with the CVD.
        /// </summary>
        private IList<CvdDevicePair> CreateCvds(IList<ContainerId> containerIds, PolicyIdentifier policyIdentifier, ImageIdentifier biIdentifier,
                                                IList<ImageIdentifier> layerIds, int volumeId, bool isReference, ActionFlags actionFlags,
                                                ServerEventMajorCode majorCode)
        {
            ISimpleValidations validate = Validate;
            Policy policy = validate.PolicyExists(policyIdentifier, majorCode);
            IList<Container> containers = null;
            IList<CvdDevicePair> pairs = Storage.RunUpdate(s =>
                {
                    containers = CommonOperations.GetContainers(s, containerIds);
                    validate.ValidateContainerExists(containerIds, containers, majorCode);
                    containers = validate.ValidateDevicesIsNotRejected(containers, containerIds.Count, majorCode);
                    containers = validate.ValidateDevicesIsPending(containers, containerIds.Count, majorCode);
                    Volume volume = volumeId > 0 ? validate.ValidateVolumeExists(volumeId, majorCode) : environment.DefaultVolume;
                    BaseImage baseImage = biIdentifier == null ? null : CommonOperations.GetBaseImageByBiIdentifier(s, biIdentifier, false);
                    if (biIdentifier != null)
                    {
                        validate.BaseImageExists(biIdentifier, baseImage, majorCode);
                    }
                    IList<BaseImage> layers = layerIds == null || layerIds.Count == 0 ? new List<BaseImage>() : Operations.GetBaseImagesByImageIdentifiers(s, layerIds);
                    if (layerIds != null && layerIds.Count > 0)
                    {
                        validate.ValidateBaseImagesExists(layerIds, layers, majorCode);
                    }
                    Task task = baseImage == null && layers.Count == 0
                        ? null
                        : management.GetTaskMonitor().CreateAssignBiTask(false, new List<Pvd>(), baseImage, TaskName.AssignDevice);
                    var created = new List<CvdDevicePair>();
                    foreach (Container container in containers)
                    {
                        Pvd cvd = task == null
                            ? Operations.CreateCvd(s, policy, container, isReference, actionFlags, volume)
                            : Operations.CreateCvdWithBiAndLayers(s, baseImage, layers, policy, isReference, actionFlags, volume, task, container, false);
                        logger.InfoFormat("Device {0} assigned to new CVD {1}", container.ContainerId, cvd.PvdId);
                        created.Add(new CvdDevicePair(cvd.PvdId, container.ContainerId));
                    }
                    return created;
                });
            management.CreateTaskCreator().SendContainerMessage(containers, MessageType.WakeupDevice);
            return pairs;
        }

        public void SetDriverLibrary(IList<PvdId> pvdIds, bool isReference)
        {
            IList<Container> containers = null;
            Storage.RunUpdate(s =>
                {
                    IList<Pvd> pvds = Operations.GetCvdsWithContainers(s, pvdIds);
                    Validate.ValidateCvdsExists(pvdIds, pvds, ServerEventMajorCode.SET_DRIVER_LIBRARY_FAILED);
                    pvds = Validate.ValidateCvdsOfType(pvds, isReference, pvdIds.Count, ServerEventMajorCode.SET_DRIVER_LIBRARY_FAILED);
                    foreach (Pvd pvd in pvds)
                    {
                        pvd.ActionFlags = ActionFlagsUtility.AddFlags(pvd.ActionFlags, ActionFlags.ACTION_FLAGS_DRIVER_LIBRARY_SYNC);
                        pvd.PendingDrivers = System.DateTime.UtcNow;
                    }
                    containers = pvds.Where(pvd => pvd.Container != null).Select(pvd => pvd.Container).ToList();
                });
            management.CreateTaskCreator().SendContainerMessage(containers, MessageType.WakeupDevice);
        }

        public void AllowWebAccess(IList<PvdId> list, bool isAllowed)
        {
            var majorCode = isAllowed ? ServerEventMajorCode.ALLOW_WEB_ACCESS_FAILED : ServerEventMajorCode.BLOCK_WEB_ACCESS_FAILED;
            Storage.RunUpdate(s =>
                {
                    IList<Pvd> pvds = Operations.GetCvds(s, list);
                    Validate.ValidateCvdsExists(list, pvds, majorCode);
                    foreach (Pvd pvd in pvds)
                    {
                        Operations.AllowWebAccess(pvd, isAllowed);
                    }
                });
        }

        /// <summary>
        /// The app layer recordings under way on the CVDs stop: their capture tasks are cancelled,
        /// the layers being recorded dropped and the capture flag cleared.
        /// </summary>
        public void CancelRecordingTasks(ISession session, IEnumerable<Pvd> pvds)
        {
            IList<Pvd> cvds = pvds.ToList();
            IList<WorkQueueEntity> captures = CommonOperations.GetTasksForCvds(session, cvds, WorkTasks.CaptureAppLayerTask);
            if (captures.Count > 0)
            {
                Operations.SetWorkQueueEntityAction(session, captures.Select(c => c.ID).ToList(), WorkQueueEntityAction.Cancel);
            }
            foreach (WorkQueueEntity capture in captures.Where(c => c.TaskId.HasValue))
            {
                CommonOperations.CancelTask(session, new TaskId(capture.TaskId.Value));
            }
            foreach (Pvd cvd in cvds)
            {
                if (CommonOperations.GetRecodingAppLayers(session, cvd.PvdId).Count > 0)
                {
                    CommonOperations.UpdateRecordingAppLayers(session, cvd.PvdId, new List<BaseImage>());
                }
                CommonOperations.ClearActionFlags(cvd, ActionFlags.Capture);
            }
        }
    }
}
