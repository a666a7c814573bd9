using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceModel;
using System.Text;
using NHibernate;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Web;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Stores;
using Task = Ralsalia.Common.SerializedObjects.Task;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// The checks the admin, RVM and explorer logic run on client input. A check that fails
    /// throws the fault the API sends, FaultException&lt;ManagementServerFaultCode&gt;, under the
    /// major code it is given and the minor code that names the failure. A list check returns the
    /// items that pass: when the whole request was one item its failure throws as above, otherwise
    /// each failed item is reported as an event under the major code and left out. Lookups run in
    /// sessions of their own through the environment's storage operations, except where the caller
    /// hands its session in.
    /// </summary>
    public class SimpleValidations : ISimpleValidations, IItemExistanceValidations
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(SimpleValidations));

        /// <summary>
        /// The console's name fields take 100 characters.
        /// </summary>
        public const int MaxNameLength = 100;

        public const int MaxDescriptionLength = 1000;

        /// <summary>
        /// GetVolumeInformation's flag for a file system that keeps named (alternate) data streams.
        /// </summary>
        private const uint FileNamedStreams = 0x00040000;

        private readonly IServerCommonEnvironment environment;

        public SimpleValidations(IServerCommonEnvironment environment)
        {
            this.environment = environment;
        }

        private IStorage Storage { get { return environment.Storage; } }

        private ICommonStorageOperations CommonOperations { get { return environment.CommonStorageOperations; } }

        private IManagementStorageOperations ManagementOperations { get { return environment.ManagementStorageOperations; } }

        #region Faults and lists

        private static FaultException<ManagementServerFaultCode> Fault(ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, params string[] parameters)
        {
            return new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(majorCode, minorCode, parameters));
        }

        private static FaultException<ManagementServerFaultCode> Fault(ServerEventMajorCode majorCode, ManagementValidationsResult refusal)
        {
            return new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(refusal.ContainerId, refusal.CvdId, majorCode,
                refusal.MinorCode, refusal.Parameters, EventSeverity.Critical, null));
        }

        private static void Refuse(ManagementValidationsResult refusal, ServerEventMajorCode majorCode)
        {
            if (refusal != null)
            {
                throw Fault(majorCode, refusal);
            }
        }

        private static ManagementValidationsResult CvdRefusal(Pvd cvd, ServerEventMinorCode minorCode)
        {
            return new ManagementValidationsResult(minorCode, cvd.Name) { CvdId = cvd.PvdId.Id };
        }

        private static ManagementValidationsResult DeviceRefusal(Container container, ServerEventMinorCode minorCode)
        {
            return new ManagementValidationsResult(minorCode, container.MachineName) { ContainerId = container.ContainerId.Id };
        }

        /// <summary>
        /// The items that pass the check. A failure throws when the request was one item
        /// (fullListSize 1); otherwise it is reported and the item left out.
        /// </summary>
        private IList<T> Validate<T>(IEnumerable<T> items, Func<T, ManagementValidationsResult> check, int fullListSize, ServerEventMajorCode majorCode)
        {
            var passed = new List<T>();
            foreach (T item in items)
            {
                ManagementValidationsResult refusal = check(item);
                if (refusal == null)
                {
                    passed.Add(item);
                }
                else if (fullListSize == 1)
                {
                    throw Fault(majorCode, refusal);
                }
                else
                {
                    Report(refusal, majorCode);
                }
            }
            return passed;
        }

        private void Report(ManagementValidationsResult refusal, ServerEventMajorCode majorCode)
        {
            environment.EventLogger.ReportAndLogEvent(refusal.ContainerId, refusal.CvdId, null, null, EventSeverity.Warning, majorCode,
                refusal.MinorCode, refusal.Parameters);
        }

        /// <summary>
        /// Refuses, with all of them named, the requested ids that no loaded object carries.
        /// </summary>
        public void ValidateExists<TId, TObj>(IList<TId> ids, IList<TObj> objects, Func<TObj, TId> getIdFun, ServerEventMinorCode minorCode, ServerEventMajorCode majorCode)
        {
            var comparer = EqualityComparer<TId>.Default;
            var found = (objects ?? new List<TObj>()).Where(o => o != null).Select(getIdFun).ToList();
            var missing = ids.Where(id => !found.Any(f => comparer.Equals(f, id))).ToList();
            if (missing.Count > 0)
            {
                throw Fault(majorCode, minorCode, string.Join(", ", missing.Select(id => Convert.ToString(id)).ToArray()));
            }
        }

        #endregion

        #region CVD

        public void ValidateCvdNotNull(PvdId cvdId, Pvd cvd, ServerEventMajorCode majorCode)
        {
            if (cvd == null)
            {
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(cvdId, majorCode, ServerEventMinorCode.NO_CVD, Convert.ToString(cvdId)));
            }
        }

        public void ValidateFirstCvdExistsAndNotNull(PvdId cvdId, IList<Pvd> cvds, ServerEventMajorCode majorCode)
        {
            ValidateCvdNotNull(cvdId, cvds == null ? null : cvds.FirstOrDefault(), majorCode);
        }

        public void ValidateCvdOfType(Pvd cvd, bool isReference, ServerEventMajorCode majorCode)
        {
            Refuse(CvdOfType(cvd, isReference), majorCode);
        }

        public void ValidateCvdIsReference(Pvd cvd, ServerEventMajorCode majorCode)
        {
            ValidateCvdOfType(cvd, true, majorCode);
        }

        public void ValidateCvdIsNotReference(Pvd cvd, ServerEventMajorCode majorCode)
        {
            ValidateCvdOfType(cvd, false, majorCode);
        }

        public void ValidateCvdAllowsWebAccess(Pvd cvd, ServerEventMajorCode majorCode)
        {
            if (cvd.BlockWebAccess)
            {
                Refuse(CvdRefusal(cvd, ServerEventMinorCode.WEB_ACCESS_IS_NOT_ALLOWED), majorCode);
            }
        }

        public void ValidateCvdMachineVersionIsNotEqualsToDefault(Pvd cvd, ServerEventMajorCode majorCode)
        {
            Refuse(CvdCentralized(cvd), majorCode);
        }

        public void CvdDoesNotHaveTasksInProgress(ISession session, Pvd pvd, WorkTasks[] taskTypes, ServerEventMajorCode majorCode)
        {
            Refuse(CvdWithoutTasks(session, pvd, taskTypes), majorCode);
        }

        public void ValidateCvdsExists(IList<PvdId> pvdIds, IList<Pvd> pvds, ServerEventMajorCode majorCode)
        {
            ValidateExists(pvdIds, pvds, pvd => pvd.PvdId, ServerEventMinorCode.NO_CVD, majorCode);
        }

        public void ValidateDeviceIsConnected(Container container, ServerEventMajorCode majorCode)
        {
            if (container.Attributes != ContainerState.Connected)
            {
                Refuse(DeviceRefusal(container, ServerEventMinorCode.DEVICE_IS_DISCONNECTED), majorCode);
            }
        }

        public IList<Pvd> ValidateCvdsOfType(IList<Pvd> pvds, bool isReference, int fullListSize, ServerEventMajorCode majorCode)
        {
            return Validate(pvds, pvd => CvdOfType(pvd, isReference), fullListSize, majorCode);
        }

        public IList<Pvd> ValidateCvdsNotPendingRemoval(IList<Pvd> pvds, int fullListSize, ServerEventMajorCode majorCode)
        {
            return Validate(pvds, pvd => pvd.PendingRemoval ? CvdRefusal(pvd, ServerEventMinorCode.CVD_IS_ALREADY_BEING_REMOVED) : null, fullListSize, majorCode);
        }

        public IList<Pvd> ValidateCvdsWithoutAutoSuspendedContainers(IList<Pvd> pvds, int fullListSize, ServerEventMajorCode majorCode)
        {
            return Validate(pvds, pvd => pvd.Container != null && pvd.Container.IsAutoSuspended() ? CvdRefusal(pvd, ServerEventMinorCode.DEVICE_OF_CVD_IS_AUTO_SUSPENDED) : null,
                fullListSize, majorCode);
        }

        public IList<Pvd> ValidateCvdsWithPendingBaseImage(IList<Pvd> pvds, int fullListSize, ServerEventMajorCode majorCode)
        {
            return Validate(pvds, pvd => pvd.PendingBaseImageID == 0 ? CvdRefusal(pvd, ServerEventMinorCode.NO_PENDING_BI) : null, fullListSize, majorCode);
        }

        public IList<Pvd> ValidateCvdsWithoutPendingBaseImage(IList<Pvd> pvds, int fullListSize, ServerEventMajorCode majorCode)
        {
            return Validate(pvds, pvd => pvd.PendingBaseImageID != 0 ? CvdRefusal(pvd, ServerEventMinorCode.PENDING_BI_NOT_NULL) : null, fullListSize, majorCode);
        }

        /// <summary>
        /// A machine cleanup needs the base image the CVD has now; without m-cleanup every CVD passes.
        /// </summary>
        public IList<Pvd> ValidateMCleanupCvdsWithoutActualBaseImage(IList<Pvd> pvds, bool isMCleanup, int fullListSize, ServerEventMajorCode majorCode)
        {
            return Validate(pvds, pvd => isMCleanup && pvd.ActualBaseImageID == 0 ? CvdRefusal(pvd, ServerEventMinorCode.EMPTY_BI) : null, fullListSize, majorCode);
        }

        public IList<Pvd> ValidateCvdsDoNotHaveRestoreInProgress(IList<Pvd> pvds, int fullListSize, ServerEventMajorCode majorCode)
        {
            return Validate(pvds, pvd => ActionFlagsUtility.IsRestoreInProgress(pvd.ActionFlags) ? CvdRefusal(pvd, ServerEventMinorCode.RESTORE_IN_PROGRESS) : null,
                fullListSize, majorCode);
        }

        public IList<Pvd> ValidateCvdsDoNotHaveRestoreUserDataInProgress(IList<Pvd> pvds, int fullListSize, ServerEventMajorCode majorCode)
        {
            return Validate(pvds, pvd => ActionFlagsUtility.IsRestoreUserData(pvd.ActionFlags) ? CvdRefusal(pvd, ServerEventMinorCode.RESTORE_USER_DATA_IN_PROGRESS) : null,
                fullListSize, majorCode);
        }

        public IList<Pvd> ValidateCvdsMachineVersionIsNotEqualsToDefault(IList<Pvd> pvds, int fullListSize, ServerEventMajorCode majorCode)
        {
            return Validate(pvds, CvdCentralized, fullListSize, majorCode);
        }

        /// <summary>
        /// Refuses a CVD that has neither a base layer nor an app layer now.
        /// </summary>
        public IList<Pvd> ValidateCvdWithoutActualBaseOrAppLayer(IList<Pvd> pvds, int fullListSize, ServerEventMajorCode majorCode)
        {
            return Validate(pvds, pvd => pvd.ActualBaseImageID == 0 && Storage.RunQuery(s => CommonOperations.GetCvdActualAppLayers(s, pvd.PvdId)).Count == 0
                                             ? CvdRefusal(pvd, ServerEventMinorCode.NO_LAYERS) : null, fullListSize, majorCode);
        }

        public IList<Pvd> ValidateCvdsIsNotInTheSameVolume(IList<Pvd> pvds, int volId, int fullListSize, ServerEventMajorCode majorCode)
        {
            return Validate(pvds, pvd => pvd.Volume != null && pvd.Volume.Id == volId ? CvdRefusal(pvd, ServerEventMinorCode.CVD_SAME_VOLUME) : null, fullListSize, majorCode);
        }

        /// <summary>
        /// An archived CVD carries the date it was archived until a device is assigned to it again.
        /// </summary>
        public IList<Pvd> ValidateCvdsAreNotArchive(IList<Pvd> pvds, int fullListSize, ServerEventMajorCode majorCode)
        {
            return Validate(pvds, pvd => pvd.ArchiveDate.HasValue ? CvdRefusal(pvd, ServerEventMinorCode.ARCHIVED_CVD) : null, fullListSize, majorCode);
        }

        public IList<Pvd> ValidateCvdsHasNoTasksInProgress(IList<Pvd> pvds, WorkTasks[] taskTypes, bool throwExceptionOnErrorForSingleCvd, ServerEventMajorCode majorCode)
        {
            int fullListSize = throwExceptionOnErrorForSingleCvd ? pvds.Count : 0;
            return Validate(pvds, pvd => Storage.RunQuery(s => CvdWithoutTasks(s, pvd, taskTypes)), fullListSize, majorCode);
        }

        public IList<Pvd> ValidateCvdVolumeIsActive(IList<Pvd> pvds, int fullListSize, ServerEventMajorCode majorCode)
        {
            return Validate(pvds, pvd => pvd.Volume == null || pvd.Volume.State != VolumeState.Mounted ? CvdRefusal(pvd, ServerEventMinorCode.VOLUME_NOT_ACTIVE) : null,
                fullListSize, majorCode);
        }

        public IList<Pvd> ValidateCvdDoesNotHaveProvisioningInProgress(IList<Pvd> pvds, int fullListSize, ServerEventMajorCode majorCode)
        {
            return Validate(pvds, pvd => ActionFlagsUtility.IsDeviceProvisioning(pvd.ActionFlags) ? CvdRefusal(pvd, ServerEventMinorCode.DEVICE_PROVISIONING_IN_PROGRESS) : null,
                fullListSize, majorCode);
        }

        private static ManagementValidationsResult CvdOfType(Pvd cvd, bool isReference)
        {
            if (cvd.Reference == isReference)
            {
                return null;
            }
            return CvdRefusal(cvd, isReference ? ServerEventMinorCode.NOT_REFERENCE_CVD : ServerEventMinorCode.REFERENCE_CVD);
        }

        /// <summary>
        /// A CVD still at the default machine version has not finished its first upload
        /// (centralization).
        /// </summary>
        private static ManagementValidationsResult CvdCentralized(Pvd cvd)
        {
            return cvd.MachineVersion == ImageVersion.DefaultVersion ? CvdRefusal(cvd, ServerEventMinorCode.CVD_EMPTY) : null;
        }

        private ManagementValidationsResult CvdWithoutTasks(ISession session, Pvd pvd, WorkTasks[] taskTypes)
        {
            IList<WorkQueueEntity> tasks = CommonOperations.GetTasksForCvd(session, pvd.PvdId, taskTypes);
            return tasks != null && tasks.Count > 0 ? CvdRefusal(pvd, ServerEventMinorCode.TASKS_IN_PROGRESS) : null;
        }

        #endregion

        #region Devices (Containers)

        public IList<Volume> ValidateVolumesDoesNotContainsCvds(IList<Volume> volumes, IList<VolumeWithCvdCount> volumesWithCvdCount, int fullListSize, ServerEventMajorCode majorCode)
        {
            return Validate(volumes, volume => volumesWithCvdCount.Any(counted => counted.Id == volume.Id && counted.CvdsCount > 0)
                                                   ? new ManagementValidationsResult(ServerEventMinorCode.VOLUME_NOT_EMPTY, volume.Name) : null, fullListSize, majorCode);
        }

        public IList<Volume> ValidateVolumesDoesNotContainsServiceFiles(IList<Volume> volumes, Volume serviceFilesVolume, int fullListSize, ServerEventMajorCode majorCode)
        {
            return Validate(volumes, volume => serviceFilesVolume != null && volume.Id == serviceFilesVolume.Id
                                                   ? new ManagementValidationsResult(ServerEventMinorCode.VOLUME_CONTAINS_SERVICE_FILES, volume.Name) : null, fullListSize, majorCode);
        }

        public void DeviceExists(Container container, ContainerId containerId, ServerEventMajorCode majorCode)
        {
            if (container == null)
            {
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(containerId == null ? (long?)null : containerId.Id, null, majorCode,
                    ServerEventMinorCode.NO_DEVICE, new[] { Convert.ToString(containerId) }, EventSeverity.Critical, null));
            }
        }

        public void ValidateDeviceIsPending(Container container, ServerEventMajorCode majorCode)
        {
            Refuse(DevicePending(container), majorCode);
        }

        public void ValidateDeviceIsNotSuspended(Container container, ServerEventMajorCode majorCode)
        {
            if (container.State == ContainerMode.ManuallySuspended)
            {
                Refuse(DeviceRefusal(container, ServerEventMinorCode.DEVICE_IS_SUSPENDED), majorCode);
            }
        }

        public void ValidateDeviceIsNotAutoSuspended(Container container, ServerEventMajorCode majorCode)
        {
            Refuse(DeviceNotAutoSuspended(container), majorCode);
        }

        public void ValidateContainerExists(IList<ContainerId> containerIds, IList<Container> containers, ServerEventMajorCode majorCode)
        {
            ValidateExists(containerIds, containers, container => container.ContainerId, ServerEventMinorCode.NO_DEVICE, majorCode);
        }

        public IList<Container> ValidateDevicesIsNotAutoSuspended(IList<Container> containers, int fullListSize, ServerEventMajorCode majorCode)
        {
            return Validate(containers, DeviceNotAutoSuspended, fullListSize, majorCode);
        }

        public IList<Container> ValidateDevicesIsPending(IList<Container> containers, int fullListSize, ServerEventMajorCode majorCode)
        {
            return Validate(containers, DevicePending, fullListSize, majorCode);
        }

        public IList<Container> ValidateDevicesIsRejected(IList<Container> containers, int fullListSize, ServerEventMajorCode majorCode)
        {
            return Validate(containers, container => container.Rejected ? null : DeviceRefusal(container, ServerEventMinorCode.DEVICE_IS_NOT_REJECTED), fullListSize, majorCode);
        }

        public IList<Container> ValidateDevicesIsNotRejected(IList<Container> containers, int fullListSize, ServerEventMajorCode majorCode)
        {
            return Validate(containers, container => container.Rejected ? DeviceRefusal(container, ServerEventMinorCode.DEVICE_IS_REJECTED) : null, fullListSize, majorCode);
        }

        /// <summary>
        /// A reference CVD is captured from an installed Windows, which a device running WinPE lacks.
        /// </summary>
        public IList<Container> ValidateReferenceIsSupportedOnThisOs(IList<Container> containers, int fullListSize, ServerEventMajorCode majorCode)
        {
            return Validate(containers, container => IsWinPe(container) ? DeviceRefusal(container, ServerEventMinorCode.OS_NOT_SUPPORTED_FOR_REF_CVD) : null,
                fullListSize, majorCode);
        }

        /// <summary>
        /// A device running WinPE cannot be centralized.
        /// </summary>
        public IList<Container> ValidateCentralizationIsSupportedOnThisOs(IList<Container> containers, int fullListSize, ServerEventMajorCode majorCode)
        {
            return Validate(containers, NotWinPe, fullListSize, majorCode);
        }

        /// <summary>
        /// Reports each device that lacks one of its identifiers (machine GUID, BIOS, unique id).
        /// </summary>
        public void ReportDevicesHasPartialIdentifier(IList<Container> containers, ServerEventMajorCode majorCode)
        {
            foreach (Container container in containers)
            {
                if (new[] { container.MachineGUID, container.MachineBIOS, container.MachineUniqueId }.Any(id => string.IsNullOrEmpty(id) || id == Container.MISSING_FIELD))
                {
                    Report(DeviceRefusal(container, ServerEventMinorCode.PARTIAL_IDENTIFIER), majorCode);
                }
            }
        }

        public void ValidateContainersNonWinPe(IList<Container> containers, ServerEventMajorCode majorCode)
        {
            foreach (Container container in containers)
            {
                Refuse(NotWinPe(container), majorCode);
            }
        }

        private static ManagementValidationsResult DevicePending(Container container)
        {
            return container.PendingState == PendingState.NotPending ? DeviceRefusal(container, ServerEventMinorCode.DEVICE_NOT_PENDING) : null;
        }

        private static ManagementValidationsResult DeviceNotAutoSuspended(Container container)
        {
            return container.IsAutoSuspended() ? DeviceRefusal(container, ServerEventMinorCode.DEVICE_IS_AUTO_SUSPENDED) : null;
        }

        private static ManagementValidationsResult NotWinPe(Container container)
        {
            return IsWinPe(container) ? DeviceRefusal(container, ServerEventMinorCode.OPERATION_IS_NOT_SUPPORTED_ON_WINPE) : null;
        }

        private static bool IsWinPe(Container container)
        {
            return container.OSVersion == (int)OSVersion.WinPe;
        }

        #endregion

        #region BaseImage

        public void ValidateBaseImagesExists(IList<ImageIdentifier> imageIdentifiers, IList<BaseImage> baseImages, ServerEventMajorCode majorCode)
        {
            ValidateExists(imageIdentifiers, baseImages, baseImage => baseImage.GetImageIdentifier(), ServerEventMinorCode.NO_BI, majorCode);
        }

        /// <summary>
        /// Refuses a version that is already stored; the report carries the identifier and then
        /// extraParams.
        /// </summary>
        public void BaseImageVersionDoesntExist(ImageIdentifier imageIdentifier, ServerEventMajorCode majorCode, string[] extraParams)
        {
            if (Storage.RunQuery(s => CommonOperations.BaseImageExists(s, imageIdentifier)))
            {
                throw Fault(majorCode, ServerEventMinorCode.BASE_IMAGE_ALREADY_EXISTS, new[] { imageIdentifier.ToStringNoGuid() }.Concat(extraParams ?? new string[0]).ToArray());
            }
        }

        public void BaseImageExists(ImageIdentifier biIdentifier, BaseImage baseImage, ServerEventMajorCode majorCode)
        {
            if (baseImage == null)
            {
                throw Fault(majorCode, ServerEventMinorCode.NO_BI, Convert.ToString(biIdentifier));
            }
        }

        public void BaseImageNameDoesntExist(string name, ServerEventMajorCode majorCode)
        {
            IList<BaseImage> sameName = Storage.RunQuery(s => ManagementOperations.GetBaseImageByName(s, name));
            if (sameName != null && sameName.Count > 0)
            {
                throw Fault(majorCode, ServerEventMinorCode.BASE_IMAGE_ALREADY_EXISTS, name);
            }
        }

        public void ValidateIsBaseLayer(BaseImage baseImage, ServerEventMajorCode majorCode)
        {
            if (baseImage.LayerType != LayerType.Base)
            {
                throw Fault(majorCode, ServerEventMinorCode.BI_NOT_CORE, baseImage.Name);
            }
        }

        public void ValidateIsAppLayer(BaseImage layer, ServerEventMajorCode majorCode)
        {
            if (layer.LayerType != LayerType.App)
            {
                throw Fault(majorCode, ServerEventMinorCode.BI_NOT_APP, layer.Name);
            }
        }

        /// <summary>
        /// The identifiers of the images that no CVD has or is about to get.
        /// </summary>
        public HashSet<ImageIdentifier> ValidateBaseImagesAreNotInUse(IList<BaseImageWithCvdCount> baseImages, int count, ServerEventMajorCode removeBiFailed)
        {
            IList<BaseImageWithCvdCount> unused = Validate(baseImages, baseImage => baseImage.CvdsCount > 0 || baseImage.PendingCvdsCount > 0
                                                                                       ? new ManagementValidationsResult(ServerEventMinorCode.BI_IN_USE, baseImage.Name, baseImage.GetVersion().ToString())
                                                                                       : null, count, removeBiFailed);
            return new HashSet<ImageIdentifier>(unused.Select(baseImage => baseImage.GetImageIdentifier()));
        }

        /// <summary>
        /// A layer being cloned to another volume has assignments waiting for the clone.
        /// </summary>
        public void ValidateBiIsNotInMoveBiTask(ImageIdentifier imageIdentifier, ServerEventMajorCode majorCode)
        {
            if (Storage.RunQuery(s => CommonOperations.GetAssignmentsPendingBiClone(s, imageIdentifier, null)).Count > 0)
            {
                throw Fault(majorCode, ServerEventMinorCode.CLONE_BI_IN_PROGRESS, imageIdentifier.ToStringNoGuid());
            }
        }

        public void ValidateLayerGroupInfo(IList<LayerGroup> groups, ServerEventMajorCode majorCode)
        {
            var names = new HashSet<string>();
            foreach (LayerGroup group in groups)
            {
                if (string.IsNullOrEmpty(group.Name) || group.Name.Trim().Length == 0)
                {
                    throw Fault(majorCode, ServerEventMinorCode.INVALID_LAYER_GROUPNAME, group.Name);
                }
                if (!names.Add(group.Name))
                {
                    throw Fault(majorCode, ServerEventMinorCode.DUPLICATE_LAYER_GROUPNAME, group.Name);
                }
                if (group.Layers == null || group.Layers.Count == 0)
                {
                    throw Fault(majorCode, ServerEventMinorCode.NO_LAYERS, group.Name);
                }
            }
        }

        public void ValidateOneBaseLayerExist(LayerGroup layerGoup, IList<BaseImage> baseImages, ServerEventMajorCode serverEventMajorCode)
        {
            int baseLayers = baseImages.Count(baseImage => baseImage.LayerType == LayerType.Base);
            if (baseLayers == 0)
            {
                throw Fault(serverEventMajorCode, ServerEventMinorCode.NO_BASE_LAYER_FOR_LAYERGROUP, layerGoup.Name);
            }
            if (baseLayers > 1)
            {
                throw Fault(serverEventMajorCode, ServerEventMinorCode.TOO_MANY_BASE_LAYER_FOR_LAYERGROUP, layerGoup.Name);
            }
        }

        public void ValidateAllBaseImagesSameOs(LayerGroup layerGoup, IList<BaseImage> baseImages, ServerEventMajorCode serverEventMajorCode)
        {
            if (baseImages.Select(baseImage => baseImage.OsVersion).Distinct().Count() > 1)
            {
                throw Fault(serverEventMajorCode, ServerEventMinorCode.INCOMPATIBLE_OS_FOR_LAYERGROUP, layerGoup.Name);
            }
        }

        /// <summary>
        /// Every CVD of the export goes with the layers it has now, so the layers exported must hold
        /// its base layer and app layers.
        /// </summary>
        public void ValidateExportVolume(IList<Pvd> pvds, IList<BaseImage> layers, ServerEventMajorCode eventMajor)
        {
            var exported = new HashSet<int>(layers.Select(layer => layer.ID));
            foreach (Pvd pvd in pvds)
            {
                IList<BaseImage> appLayers = Storage.RunQuery(s => CommonOperations.GetCvdActualAppLayers(s, pvd.PvdId));
                if ((pvd.ActualBaseImageID != 0 && !exported.Contains(pvd.ActualBaseImageID)) || appLayers.Any(layer => !exported.Contains(layer.ID)))
                {
                    Refuse(CvdRefusal(pvd, ServerEventMinorCode.EXPORT_VOLUME_FAILED), eventMajor);
                }
            }
        }

        #endregion

        #region Policies

        public Policy PolicyExists(PolicyIdentifier policyIdentifier, ServerEventMajorCode majorCode)
        {
            return GetPolicy(policyIdentifier, ServerEventMinorCode.NO_POLICY, majorCode);
        }

        public Policy VerifyPolicyExists(PolicyIdentifier policyIdentifier, ServerEventMajorCode majorCode)
        {
            return GetPolicy(policyIdentifier, ServerEventMinorCode.POLICY_DOESNT_EXIST, majorCode);
        }

        private Policy GetPolicy(PolicyIdentifier policyIdentifier, ServerEventMinorCode minorCode, ServerEventMajorCode majorCode)
        {
            Policy policy = Storage.RunQuery(s => CommonOperations.GetPolicyByIdentifier(s, policyIdentifier, false));
            if (policy == null)
            {
                throw Fault(majorCode, minorCode, Convert.ToString(policyIdentifier));
            }
            return policy;
        }

        public void PolicyDoesntExist(string policyName, ServerEventMajorCode majorCode)
        {
            if (Storage.RunQuery(s => ManagementOperations.GetPolicyByName(s, policyName)) != null)
            {
                throw Fault(majorCode, ServerEventMinorCode.POLICY_ALREADY_EXISTS, policyName);
            }
        }

        public void PolicyNameAvailable(string policyName, PolicyIdentifier policyIdentifier, ServerEventMajorCode majorCode)
        {
            Policy sameName = Storage.RunQuery(s => ManagementOperations.GetPolicyByName(s, policyName));
            if (sameName != null && sameName.PolicyId != policyIdentifier.ID)
            {
                throw Fault(majorCode, ServerEventMinorCode.POLICY_ALREADY_EXISTS, policyName);
            }
        }

        /// <summary>
        /// The console takes upload intervals of zero and up.
        /// </summary>
        public void ValidateUploadPolicy(DesktopPolicy desktopPolicy, ServerEventMajorCode majorCode)
        {
            DesktopPolicyConfiguration configuration = desktopPolicy.Configuration;
            if (configuration != null && (configuration.UploadChangesIntervalMs < 0 || configuration.FullUploadChangesIntervalSeconds < 0))
            {
                throw Fault(majorCode, ServerEventMinorCode.UPLOAD_POLICY_ILLEGAL_UPLOAD_INTERVAL, configuration.UploadChangesIntervalMs.ToString());
            }
        }

        public void ValidatePoliciesExists(IList<PolicyIdentifier> policyIdentifiers, IList<Policy> policies, ServerEventMajorCode majorCode)
        {
            ValidateExists(policyIdentifiers, policies, policy => policy.GetPolicyIdentifier(), ServerEventMinorCode.NO_POLICY, majorCode);
        }

        /// <summary>
        /// The CVDs on an earlier version of the policy, those an upgrade moves to this one.
        /// </summary>
        public IList<Pvd> PolicyPreviousVersionCvdsExist(Policy policy, ServerEventMajorCode majorCode)
        {
            IList<Pvd> cvds = Storage.RunQuery(s => ManagementOperations.GetPreviousPolicyCvds(s, policy.GetPolicyIdentifier()));
            if (cvds == null || cvds.Count == 0)
            {
                throw Fault(majorCode, ServerEventMinorCode.NO_CVD_TO_UPGRADE_TO_POLICY, policy.Name);
            }
            return cvds;
        }

        public IList<Policy> ValidatePoliciesAreNotInUse(IList<Policy> policies, int fullListSize, ServerEventMajorCode majorCode)
        {
            return Validate(policies, policy => Storage.RunQuery(s => ManagementOperations.CountPolicyCvds(s, policy)) > 0
                                                    ? new ManagementValidationsResult(ServerEventMinorCode.POLICY_IN_USE, policy.Name) : null, fullListSize, majorCode);
        }

        /// <summary>
        /// A reference CVD is uploaded from, so its policy must not be one without uploads.
        /// </summary>
        public void ValidatePolicyIncludesData(Policy policy, ServerEventMajorCode eventMajorCode)
        {
            if (policy.NoUploads)
            {
                throw Fault(eventMajorCode, ServerEventMinorCode.NO_UPLOADS_POLICY_FOR_REF_CVD, policy.Name);
            }
        }

        /// <summary>
        /// Refuses a CVD whose policy has no uploads: it serves image management only.
        /// </summary>
        public IList<Pvd> ValidateCvdIsNotForImageManagementOnly(IList<Pvd> cvds, int fullListSize, ServerEventMajorCode eventMajorCode)
        {
            return Validate(cvds, cvd =>
                {
                    Policy policy = Storage.RunQuery(s => s.Get<Policy>(cvd.PolicyID));
                    return policy != null && policy.NoUploads ? CvdRefusal(cvd, ServerEventMinorCode.CVD_WITH_NO_UPLOADS_POLICY) : null;
                }, fullListSize, eventMajorCode);
        }

        public IList<Pvd> ValidatePolicyIncludesDataForReferenceCvds(IList<Pvd> cvds, Policy policy, ServerEventMajorCode eventMajorCode)
        {
            return Validate(cvds, cvd => cvd.Reference && policy.NoUploads ? CvdRefusal(cvd, ServerEventMinorCode.NO_UPLOADS_POLICY_FOR_REF_CVD) : null,
                cvds.Count, eventMajorCode);
        }

        #endregion

        #region Roles

        public Role RoleExists(RoleId roleId, ServerEventMajorCode majorCode)
        {
            Role role = Storage.RunQuery(s => ManagementOperations.GetRole(s, roleId, true));
            if (role == null)
            {
                throw Fault(majorCode, ServerEventMinorCode.NO_ROLE, Convert.ToString(roleId));
            }
            return role;
        }

        #endregion

        #region BiRules

        public void ValidateBiRuleDetailsExists(BIRulesId biRulesId, BiRulesDetails biRulesDetails, ServerEventMajorCode majorCode)
        {
            if (biRulesDetails == null)
            {
                throw Fault(majorCode, ServerEventMinorCode.NO_BI_RULES, Convert.ToString(biRulesId));
            }
        }

        public void ValidateBiRulesDoesntExist(string biRulesName, ServerEventMajorCode majorCode)
        {
            if (BiRulesNamed(biRulesName).Any())
            {
                throw Fault(majorCode, ServerEventMinorCode.BI_RULES_ALREADY_EXISTS, biRulesName);
            }
        }

        public void ValidateBiRulesNameAvaialble(string biRulesName, BIRulesId biRulesId, ServerEventMajorCode majorCode)
        {
            if (BiRulesNamed(biRulesName).Any(rules => !rules.BiRulesId.Equals(biRulesId)))
            {
                throw Fault(majorCode, ServerEventMinorCode.BI_RULES_ALREADY_EXISTS, biRulesName);
            }
        }

        private IEnumerable<BiRulesDetails> BiRulesNamed(string name)
        {
            return (Storage.RunQuery(s => ManagementOperations.GetBiRulesDetailsByName(s, name)) ?? new List<BiRulesDetails>()).Where(rules => !rules.Obsolete);
        }

        public void ValidateBiRulesDetailsExists(IList<BIRulesId> biRulesIds, IList<BiRulesDetails> biRulesDetailses, ServerEventMajorCode majorCode)
        {
            ValidateExists(biRulesIds, biRulesDetailses, rules => rules.BiRulesId, ServerEventMinorCode.NO_BI_RULES, majorCode);
        }

        /// <summary>
        /// The default rules are in use by every assignment that names none.
        /// </summary>
        public IList<BiRulesDetails> ValidateBiRulesDetailsStatusIsNotDefault(IList<BiRulesDetails> biRulesDetails, int fullListSize, ServerEventMajorCode majorCode)
        {
            return Validate(biRulesDetails, rules => rules.Status == BiRulesStatus.Default ? new ManagementValidationsResult(ServerEventMinorCode.BI_RULES_IN_USE, rules.Name) : null,
                fullListSize, majorCode);
        }

        #endregion

        #region Collection

        public void CollectionDoesntExist(string name, ServerEventMajorCode majorCode)
        {
            if (Storage.RunQuery(s => ManagementOperations.GetCollectionByName(s, name)) != null)
            {
                throw Fault(majorCode, ServerEventMinorCode.COLLECTION_ALREADY_EXISTS, name);
            }
        }

        public void CollectionNameAvailable(CollectionId collectionId, string name, ServerEventMajorCode majorCode)
        {
            Collection sameName = Storage.RunQuery(s => ManagementOperations.GetCollectionByName(s, name));
            if (sameName != null && !sameName.CollectionId.Equals(collectionId))
            {
                throw Fault(majorCode, ServerEventMinorCode.COLLECTION_ALREADY_EXISTS, name);
            }
        }

        public void CollectionExists(CollectionId collectionId, Collection collection, ServerEventMajorCode majorCode)
        {
            if (collection == null)
            {
                throw Fault(majorCode, ServerEventMinorCode.NO_COLLECTION, Convert.ToString(collectionId));
            }
        }

        #endregion

        #region Volume

        public void ValidateMoreThanOneVolume(ServerEventMajorCode majorCode)
        {
            if (Storage.RunQuery(s => CommonOperations.GetAllVolumes(s)).Count <= 1)
            {
                throw Fault(majorCode, ServerEventMinorCode.SINGLE_VOLUME);
            }
        }

        public void VolumeNameIsFree(string name, ServerEventMajorCode majorCode)
        {
            if (Storage.RunQuery(s => ManagementOperations.GetVolumeByName(s, name)) != null)
            {
                throw Fault(majorCode, ServerEventMinorCode.VOLUME_ALREADY_EXISTS, name);
            }
        }

        public void VolumeNameAvailable(string name, int volId, ServerEventMajorCode majorCode)
        {
            Volume sameName = Storage.RunQuery(s => ManagementOperations.GetVolumeByName(s, name));
            if (sameName != null && sameName.Id != volId)
            {
                throw Fault(majorCode, ServerEventMinorCode.VOLUME_ALREADY_EXISTS, name);
            }
        }

        public void VolumePathExistsAndNotEmpty(string path, ServerEventMajorCode majorCode)
        {
            if (!Directory.Exists(path))
            {
                throw Fault(majorCode, ServerEventMinorCode.PATH_NOT_FOUND, path);
            }
            VolumePathNotEmpty(path, majorCode);
        }

        public void VolumePathNotEmpty(string path, ServerEventMajorCode majorCode)
        {
            if (!Directory.Exists(path) || !Directory.EnumerateFileSystemEntries(path).Any())
            {
                throw Fault(majorCode, ServerEventMinorCode.DIRECTORY_IS_EMPTY, path);
            }
        }

        public void VolumePathHasNoNonAsciiChars(string path, ServerEventMajorCode majorCode)
        {
            if (path.Any(c => c > 127))
            {
                throw Fault(majorCode, ServerEventMinorCode.VOLUME_PATH_CONTAIS_NON_ASCII_CHARACTERS, path);
            }
        }

        public void VolumeSupportsAlternateDataStreams(string path, ServerEventMajorCode majorCode)
        {
            string root = Path.GetPathRoot(path);
            if (!root.EndsWith("\\"))
            {
                root += "\\";
            }
            uint serialNumber, maximumComponentLength, fileSystemFlags;
            if (!GetVolumeInformation(root, null, 0, out serialNumber, out maximumComponentLength, out fileSystemFlags, null, 0) ||
                (fileSystemFlags & FileNamedStreams) == 0)
            {
                throw Fault(majorCode, ServerEventMinorCode.VOLUME_DOESNT_SUPPORT_STREAMS, path);
            }
        }

        /// <summary>
        /// A volume may neither lie inside another volume's folder nor hold one.
        /// </summary>
        public void VolumeIsNotPrefixOfOtherVolumes(string path, ServerEventMajorCode majorCode)
        {
            string folder = AsFolder(path);
            foreach (Volume volume in Storage.RunQuery(s => CommonOperations.GetAllVolumes(s)))
            {
                string other = AsFolder(volume.Path);
                if (other.StartsWith(folder, StringComparison.OrdinalIgnoreCase) || folder.StartsWith(other, StringComparison.OrdinalIgnoreCase))
                {
                    throw Fault(majorCode, ServerEventMinorCode.VOLUME_PATH_CONFLICTS_WITH_ANOTHER, path, volume.Name);
                }
            }
        }

        private static string AsFolder(string path)
        {
            return path.TrimEnd('\\', '/') + "\\";
        }

        /// <summary>
        /// The basic and the further file operation tests a storage path must pass.
        /// </summary>
        public void VolumeCompatibility(string path, ServerEventMajorCode majorCode)
        {
            var compatibility = new VolumeCompatibility(environment.ServerId, path, environment.GlobalFileSystem, false);
            if (!compatibility.Pass())
            {
                logger.WarnFormat("{0} failed the compatibility check: {1}", path, compatibility.Details());
                throw Fault(majorCode, ServerEventMinorCode.VOLUME_DIDNT_PASS_COMPATIBILITY_CHECK, path, compatibility.ErrorString());
            }
        }

        public void ValidateVolumeAccess(string volumePath, ServerEventMajorCode majorCode)
        {
            try
            {
                Directory.EnumerateFileSystemEntries(volumePath).Any();
            }
            catch (Exception e)
            {
                logger.Warn("Failed to access " + volumePath, e);
                throw Fault(majorCode, ServerEventMinorCode.VOLUME_ACCESS_FAILED, volumePath);
            }
        }

        /// <summary>
        /// A blocking assignment problem always refuses the revert; the drives count only when the
        /// whole CVD is reverted, as a system-only revert leaves the user's data where it is.
        /// </summary>
        public void ValidateRevertValidationResult(AssignmentAndDriveCompatibilityValidationResult validationResult, bool systemOnly, ServerEventMajorCode majorCode)
        {
            AssignmentCompatibilityValidationResult assignment = validationResult.AssignmentCompatibilityValidationResult;
            if (assignment != null && assignment.ValidationProblems != null && assignment.Status == AssignmentCompatibilityValidationResult.ValidationCode.Blocked)
            {
                throw Fault(majorCode, systemOnly ? ServerEventMinorCode.VALIDATION_FAILED_SYSTEM_ONLY_WITH_OS_MISMATCH : ServerEventMinorCode.VALIDATION_FAILED);
            }
            DriveCompatibilityValidationResult drives = validationResult.DriveCompatibilityValidationResult;
            if (!systemOnly && drives != null && drives.Blocking)
            {
                throw Fault(majorCode, ServerEventMinorCode.DRIVE_MISMATCH_CVD);
            }
        }

        public IList<int> ValidateVolumesAreEmpty(IList<int> ids, ServerEventMajorCode majorCode)
        {
            return Validate(ids, id =>
                {
                    VolumeWithCvdCount volume = Storage.RunQuery(s => CommonOperations.GetVolumeWithCvdCount(s, id));
                    return volume != null && volume.CvdsCount > 0 ? new ManagementValidationsResult(ServerEventMinorCode.VOLUME_NOT_EMPTY, volume.Name) : null;
                }, ids.Count, majorCode);
        }

        /// <summary>
        /// At least one mounted volume that accepts CVDs must stay.
        /// </summary>
        public void ValidateNotDisablingAllActiveVolumes(IList<int> volumesToBeRemoved, ServerEventMajorCode majorCode)
        {
            IList<Volume> active = Storage.RunQuery(s => CommonOperations.GetMountedVolumeList(s, false, false));
            if (active.All(volume => volumesToBeRemoved.Contains(volume.Id)))
            {
                throw Fault(majorCode, ServerEventMinorCode.CANNOT_BLOCK_ALL_VOLUMES);
            }
        }

        public void ValidateVolumeExists(IList<int> volumeIds, IList<Volume> volumes, ServerEventMajorCode majorCode)
        {
            ValidateExists(volumeIds, volumes, volume => volume.Id, ServerEventMinorCode.NO_VOLUME, majorCode);
        }

        /// <summary>
        /// The volumes no CVD move comes from or goes to.
        /// </summary>
        public IList<Volume> ValidateMoveCvdTasksWithVolumeNotExists(IList<Volume> volumesToBeRemoved)
        {
            var moving = new HashSet<int>();
            foreach (WorkQueueEntity task in Storage.RunQuery(s => CommonOperations.GetTasks(s, new[] { (short)WorkTasks.MoveCvdTask })))
            {
                MoveCvdSerializableState state = MoveCvdSerializableState.Deserialize(task.Task);
                moving.Add(state.sourceVolumeId);
                moving.Add(state.targetVolumeId);
            }
            return Keep(volumesToBeRemoved, volume => !moving.Contains(volume.Id));
        }

        /// <summary>
        /// The volumes holding no CVD that is being removed.
        /// </summary>
        public IList<Volume> ValidateNotRemovingVolumeWhileRemovingCvds(IList<Volume> volumesToBeRemoved)
        {
            var removing = new HashSet<int>(Storage.RunQuery(s => CommonOperations.GetTasks(s, new[] { (short)WorkTasks.RemoveCvdTask })
                                                                          .SelectMany(task => task.Pvds)
                                                                          .Where(pvd => pvd.Volume != null)
                                                                          .Select(pvd => pvd.Volume.Id)
                                                                          .ToList()));
            return Keep(volumesToBeRemoved, volume => !removing.Contains(volume.Id));
        }

        private static IList<Volume> Keep(IList<Volume> volumes, Func<Volume, bool> passes)
        {
            foreach (Volume volume in volumes.Where(volume => !passes(volume)))
            {
                logger.InfoFormat("Volume {0} has CVD tasks in progress and is not removed", volume.Name);
            }
            return volumes.Where(passes).ToList();
        }

        /// <summary>
        /// A volume is the target of a layer's clone while assignments on it wait for the clone.
        /// </summary>
        public bool IsVolumeTargetOfClone(Volume volume, ImageIdentifier biIdentifier)
        {
            return Storage.RunQuery(s => CommonOperations.GetAssignmentsPendingBiClone(s, biIdentifier, volume.Id)).Count > 0;
        }

        public Volume ValidateVolumeExists(int id, ServerEventMajorCode majorCode)
        {
            Volume volume = Storage.RunQuery(s => CommonOperations.GetVolume(s, id));
            if (volume == null)
            {
                throw Fault(majorCode, ServerEventMinorCode.NO_VOLUME, id.ToString());
            }
            return volume;
        }

        public void ValidateVolumeActiveAndAccepting(Volume volume, ServerEventMajorCode majorCode)
        {
            if (volume.State != VolumeState.Mounted)
            {
                throw Fault(majorCode, ServerEventMinorCode.VOLUME_NOT_ACTIVE, volume.Name);
            }
            if (volume.UserState != VolumeUserState.Accepting)
            {
                throw Fault(majorCode, ServerEventMinorCode.VOLUME_NOT_ACCEPTING, volume.Name);
            }
        }

        public IList<Volume> VolumeNotBeingRemoved(IList<Volume> validVolumes, int fullListSize, ServerEventMajorCode majorCode)
        {
            return Validate(validVolumes, volume => volume.State == VolumeState.Removing || volume.State == VolumeState.ForceRemoving
                                                        ? new ManagementValidationsResult(ServerEventMinorCode.VOLUME_ALREADY_BEING_REMOVED, volume.Name) : null,
                fullListSize, majorCode);
        }

        public IList<Volume> VolumeNotBeingForceRemoved(IList<Volume> validVolumes, int fullListSize, ServerEventMajorCode serverEventMajorCode)
        {
            return Validate(validVolumes, volume => volume.State == VolumeState.ForceRemoving
                                                        ? new ManagementValidationsResult(ServerEventMinorCode.VOLUME_ALREADY_BEING_REMOVED, volume.Name) : null,
                fullListSize, serverEventMajorCode);
        }

        public void ValidateVolumeNotNull(Volume volume, ServerEventMajorCode majorCode)
        {
            if (volume == null)
            {
                throw Fault(majorCode, ServerEventMinorCode.VOLUME_DOESNT_EXIST);
            }
        }

        public void ValidateVolumeNotSameAsCurrent(Volume currentVolume, Volume newVolume, ServerEventMajorCode majorCode)
        {
            if (currentVolume != null && newVolume != null && currentVolume.Id == newVolume.Id)
            {
                throw Fault(majorCode, ServerEventMinorCode.SERVICE_FILES_ON_SAME_VOL, newVolume.Name);
            }
        }

        public void VolumePathIsUncOrSpecific(string path, ServerEventMajorCode majorCode)
        {
            if (!IsUnc(path) && !(path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && path[2] == '\\'))
            {
                throw Fault(majorCode, ServerEventMinorCode.MISSING_DRIVE_LETTER_OR_UNC_PREFIX, path);
            }
        }

        /// <summary>
        /// Servers other than this one reach a volume only through a share.
        /// </summary>
        public void VolumeIsUncForNonSingleServer(string path, ServerEventMajorCode majorCode)
        {
            if (!IsUnc(path) && Storage.RunQuery(s => CommonOperations.GetServerList(s)).Count(server => !server.Obsolete) > 1)
            {
                throw Fault(majorCode, ServerEventMinorCode.MULTIPLE_SERVER_USE_UNC_PATH_ONLY, path);
            }
        }

        private static bool IsUnc(string path)
        {
            return path.StartsWith("\\\\");
        }

        #endregion

        #region Task

        public Task TaskExists(TaskId taskId, ServerEventMajorCode majorCode)
        {
            Task task = Storage.RunQuery(s => CommonOperations.GetUserTask(s, taskId));
            if (task == null)
            {
                throw Fault(majorCode, ServerEventMinorCode.NO_TASK, Convert.ToString(taskId));
            }
            return task;
        }

        public void TasksExists(IList<TaskId> taskIds, IList<Task> tasks, ServerEventMajorCode majorCode)
        {
            ValidateExists(taskIds, tasks, task => task.TaskId, ServerEventMinorCode.NO_TASK, majorCode);
        }

        /// <summary>
        /// Only a task still queued (running or paused) can be cancelled.
        /// </summary>
        public IList<Task> ValidateTaskIsCancelable(IList<Task> tasks, int fullListSize, ServerEventMajorCode majorCode)
        {
            return Validate(tasks, task =>
                {
                    if (task.StatusCode == TaskStatusCode.Canceled)
                    {
                        return new ManagementValidationsResult(ServerEventMinorCode.TASK_ALREADY_CANCELED, task.Entity);
                    }
                    return IsQueued(task) ? null : new ManagementValidationsResult(ServerEventMinorCode.TASK_CANT_BE_CANCELED, task.Entity);
                }, fullListSize, majorCode);
        }

        public IList<Task> ValidateTaskIsPauseable(IList<Task> tasks, int fullListSize, ServerEventMajorCode majorCode)
        {
            return Validate(tasks, task => IsQueued(task) ? null : new ManagementValidationsResult(ServerEventMinorCode.TASK_CANT_BE_PAUSE_RESUME, task.Entity),
                fullListSize, majorCode);
        }

        private static bool IsQueued(Task task)
        {
            return (task.StatusCode == TaskStatusCode.Running || task.StatusCode == TaskStatusCode.Paused) && task.WorkQueueId.HasValue;
        }

        public void MoveServiceFilesTaskDoesNotExist(IList<WorkQueueEntity> taskList, ServerEventMajorCode majorCode)
        {
            if (taskList != null && taskList.Count > 0)
            {
                throw Fault(majorCode, ServerEventMinorCode.MOVE_SERVICE_FILES_IN_PROGRESS);
            }
        }

        #endregion

        #region Assignment

        public IList<Assignment> AssignmentsNotInFinalState(IList<Assignment> assignments, int fullListSize, ServerEventMajorCode majorCode)
        {
            return Validate(assignments, assignment => assignment.IsFinalStatus ? new ManagementValidationsResult(ServerEventMinorCode.ASSIGNMENT_COMPLETED, assignment.ID.ToString()) : null,
                fullListSize, majorCode);
        }

        #endregion

        #region Name & description

        public void ProfileNameAndDescriptionLengthOk(string name, string description, ServerEventMajorCode majorCode)
        {
            NameAndDescriptionLengthOk(name, description, majorCode);
        }

        public void PolicyNameAndDescriptionLengthOk(string name, string description, ServerEventMajorCode majorCode)
        {
            NameAndDescriptionLengthOk(name, description, majorCode);
        }

        public void BaseImageNameAndDescriptionLengthOk(string name, string description, ServerEventMajorCode majorCode)
        {
            NameAndDescriptionLengthOk(name, description, majorCode);
        }

        public void BiRulesNameAndDescriptionLengthOk(string name, string description, ServerEventMajorCode majorCode)
        {
            NameAndDescriptionLengthOk(name, description, majorCode);
        }

        public void RoleNameAndDescriptionLengthOk(string name, string description, ServerEventMajorCode majorCode)
        {
            NameAndDescriptionLengthOk(name, description, majorCode);
        }

        public void CollectionNameAndDescriptionLengthOk(string name, string description, ServerEventMajorCode majorCode)
        {
            NameAndDescriptionLengthOk(name, description, majorCode);
        }

        public void VolumeNameAndDescriptionLengthOk(string name, string description, ServerEventMajorCode majorCode)
        {
            NameAndDescriptionLengthOk(name, description, majorCode);
        }

        public void FolderNameOk(string name, ServerEventMajorCode majorCode)
        {
            NameAndDescriptionLengthOk(name, null, majorCode);
        }

        /// <summary>
        /// The console lists the whole driver library as a top folder named "All".
        /// </summary>
        public void FolderNameIsNotAll(string name, FolderId parent, ServerEventMajorCode majorCode)
        {
            if (parent == null && string.Equals(name.Trim(), ManagementStrings.All(), StringComparison.OrdinalIgnoreCase))
            {
                throw Fault(majorCode, ServerEventMinorCode.FOLDER_ALREADY_EXISTS, name);
            }
        }

        /// <summary>
        /// A name of only spaces counts as empty, as in the console.
        /// </summary>
        private static void NameAndDescriptionLengthOk(string name, string description, ServerEventMajorCode majorCode)
        {
            if (name == null || name.Trim().Length == 0)
            {
                throw Fault(majorCode, ServerEventMinorCode.NAME_EMPTY);
            }
            if (name.Length > MaxNameLength)
            {
                throw Fault(majorCode, ServerEventMinorCode.NAME_TOO_LONG, name, MaxNameLength.ToString());
            }
            if (description != null && description.Length > MaxDescriptionLength)
            {
                throw Fault(majorCode, ServerEventMinorCode.DESCRIPTION_TOO_LONG, name, MaxDescriptionLength.ToString());
            }
        }

        #endregion

        #region Folders, drivers and profiles

        public void FolderExists(FolderId folderId, Folder folder, ServerEventMajorCode majorCode)
        {
            if (folder == null)
            {
                throw Fault(majorCode, ServerEventMinorCode.NO_FOLDER, Convert.ToString(folderId));
            }
        }

        public void ValidateDriversExist(IList<DriverId> driverIds, IList<Driver> drivers, ServerEventMajorCode major)
        {
            ValidateExists(driverIds, drivers, driver => driver.DriverId, ServerEventMinorCode.NO_DRIVER, major);
        }

        public void ValidateDriverLibraryExists(IList<ProfileId> profileIds, IList<Profile> profiles, ServerEventMajorCode majorCode)
        {
            ValidateExists(profileIds, profiles, profile => profile.ProfileId, ServerEventMinorCode.NO_PROFILE, majorCode);
        }

        public void ValidateFoldersExists(IList<FolderId> folderIds, IList<Folder> folders, ServerEventMajorCode majorCode)
        {
            ValidateExists(folderIds, folders, folder => folder.FolderId, ServerEventMinorCode.NO_FOLDER, majorCode);
        }

        public void ProfileDoesntExist(string name, ServerEventMajorCode majorCode)
        {
            if (Storage.RunQuery(s => ManagementOperations.GetProfileByName(s, name)) != null)
            {
                throw Fault(majorCode, ServerEventMinorCode.PROFILE_ALREADY_EXISTS, name);
            }
        }

        /// <summary>
        /// With checkMgmt the management server must also be able to list the folder.
        /// </summary>
        public void ValidatePathIsDir(String path, ServerEventMajorCode majorCode, bool checkMgmt = false)
        {
            if (!Directory.Exists(path))
            {
                throw Fault(majorCode, File.Exists(path) ? ServerEventMinorCode.PATH_NOT_DIR : ServerEventMinorCode.PATH_NOT_FOUND, path);
            }
            if (checkMgmt)
            {
                try
                {
                    Directory.EnumerateFileSystemEntries(path).Any();
                }
                catch (UnauthorizedAccessException)
                {
                    throw Fault(majorCode, ServerEventMinorCode.ACCESS_DENIED, path);
                }
            }
        }

        /// <summary>
        /// Writes and deletes a file of its own in the folder.
        /// </summary>
        public void ValidateWritableDir(String path, ServerEventMajorCode majorCode)
        {
            string probe = Path.Combine(path, "WriteCheck_" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(probe, probe);
                File.Delete(probe);
            }
            catch (Exception e)
            {
                logger.Warn("Failed to write to " + path, e);
                throw Fault(majorCode, ServerEventMinorCode.WRITE_TO_PATH_FAILED, path);
            }
        }

        #endregion

        #region Layers, USMT and FTP

        public void NotCurrentlyImportingUsmt(IUsmtStore usmtStore, ServerEventMajorCode majorCode)
        {
            if (usmtStore.IsUsmtImportSessionAlive())
            {
                throw Fault(majorCode, ServerEventMinorCode.USMT_IMPORT_ALREADY_RUNNING);
            }
        }

        public void ValidateLayerRecording(Pvd cvd, ServerEventMajorCode majorCode)
        {
            if (!ActionFlagsUtility.IsLayerRecording(cvd.ActionFlags))
            {
                Refuse(CvdRefusal(cvd, ServerEventMinorCode.APP_LAYER_CAPTURE_WAS_NOT_STARTED), majorCode);
            }
        }

        public void ValidateNotRecordingAppLayers(Pvd cvd, ServerEventMajorCode eventCode)
        {
            if (ActionFlagsUtility.IsLayerRecording(cvd.ActionFlags))
            {
                Refuse(CvdRefusal(cvd, ServerEventMinorCode.CAPTURE_IN_PROGRESS), eventCode);
            }
        }

        public void ValidateFtpCredentials(String remoteAddress, String userName, String password, ServerEventMajorCode majorCode)
        {
            try
            {
                using (environment.GetFtpClient().Login("ftp://" + remoteAddress, userName, password))
                {
                }
            }
            catch (System.Net.WebException e)
            {
                logger.Warn("FTP login to " + remoteAddress + " failed", e);
                throw Fault(majorCode, ServerEventMinorCode.FTP_ERROR, remoteAddress, e.Message);
            }
        }

        #endregion

        #region RVM

        public void ValidateRvmRestrictionsExist(IList<Guid> restrictionIds, IList<RvmRestriction> restrictions, ServerEventMajorCode majorCode)
        {
            ValidateExists(restrictionIds, restrictions, restriction => restriction.Guid, ServerEventMinorCode.NO_RVM_RESTRICTION, majorCode);
        }

        /// <summary>
        /// A restriction is in use while an entitlement or an instance holds it.
        /// </summary>
        public void ValidateRvmRestrictionsNotInUse(IList<RvmRestriction> restrictions, ServerEventMajorCode serverEventMajorCode)
        {
            foreach (RvmRestriction restriction in restrictions)
            {
                if (Storage.RunQuery(s => CommonOperations.CountRestrictionEntitlements(s, restriction) + CommonOperations.CountRestrictionInstances(s, restriction)) > 0)
                {
                    throw Fault(serverEventMajorCode, ServerEventMinorCode.RVM_RESTRICTION_IN_USE, restriction.Name);
                }
            }
        }

        /// <summary>
        /// Only the user the instance belongs to may act on it; a call outside a Windows-authenticated
        /// service call has no user to compare.
        /// </summary>
        public void ValidateAccess(RvmInstanceBase instance, ServerEventMajorCode serverEventMajorCode)
        {
            WindowsIdentity executor = GetExecutor();
            if (executor == null || executor.User == null || instance.User == null)
            {
                return;
            }
            if (!string.Equals(executor.User.Value, instance.User.Sid, StringComparison.OrdinalIgnoreCase))
            {
                throw Fault(serverEventMajorCode, ServerEventMinorCode.RVM_USER_MISMATCH, StripDomain(executor.Name), instance.User.Username);
            }
        }

        /// <summary>
        /// A source VM is in use while an entitlement names it or an instance of it has not
        /// expired. Reported as a failure to delete it.
        /// </summary>
        public void ValidateSourceVmNotInUse(Guid sourceVmId)
        {
            if (Storage.RunQuery(s => CommonOperations.GetSourceVmEntitlements(s, sourceVmId).Count + CommonOperations.GetSourceVmNotExpiredInstances(s, sourceVmId).Count) > 0)
            {
                throw Fault(ServerEventMajorCode.DELETE_RVM_SOURCE_VM_FAILED, ServerEventMinorCode.RVM_SOURCE_VM_IN_USE, sourceVmId.ToString());
            }
        }

        public RvmEntitlement ValidateEntitlementExist(Guid entitlementId, ServerEventMajorCode majorCode)
        {
            RvmEntitlement entitlement = Storage.RunQuery(s => CommonOperations.GetRvmEntitlement(s, entitlementId));
            if (entitlement == null)
            {
                throw Fault(majorCode, ServerEventMinorCode.NO_RVM_ENTITLEMENT_FOUND, entitlementId.ToString());
            }
            return entitlement;
        }

        public void ValidateInstanceUnique(Guid instanceId, ServerEventMajorCode majorCode)
        {
            if (Storage.RunQuery(s => CommonOperations.GetInstance(s, instanceId)) != null)
            {
                throw Fault(majorCode, ServerEventMinorCode.RVM_INSTANCE_ALREADY_EXIST, instanceId.ToString());
            }
        }

        /// <summary>
        /// Expired once its expiration date (UTC) has passed, as the instances' expiry update
        /// counts it; no restriction has nothing to expire.
        /// </summary>
        public void ValidateRestrictionNotExpired(RvmRestriction restriction, ServerEventMajorCode serverEventMajorCode)
        {
            if (restriction != null && restriction.ExpirationDate < DateTime.UtcNow)
            {
                throw Fault(serverEventMajorCode, ServerEventMinorCode.RVM_RESTRICTION_EXPIRED, restriction.Name);
            }
        }

        public RvmRestriction ValidateRvmRestrictionExists(Guid restrictionId, ServerEventMajorCode serverEventMajorCode)
        {
            RvmRestriction restriction = Storage.RunQuery(s => CommonOperations.GetRvmRestriction(s, restrictionId));
            if (restriction == null)
            {
                throw Fault(serverEventMajorCode, ServerEventMinorCode.NO_RVM_RESTRICTION, restrictionId.ToString());
            }
            return restriction;
        }

        public RvmSourceVm ValidateSourceVmExists(Guid sourceVmId, ServerEventMajorCode serverEventMajorCode)
        {
            RvmSourceVm sourceVm = Storage.RunQuery(s => CommonOperations.GetSourceVm(s, sourceVmId));
            if (sourceVm == null)
            {
                throw Fault(serverEventMajorCode, ServerEventMinorCode.NO_RVM_SOURCE_VM, sourceVmId.ToString());
            }
            return sourceVm;
        }

        public void ValidateSourceVmAlreadyExists(Guid sourceVmId, ServerEventMajorCode serverEventMajorCode)
        {
            if (Storage.RunQuery(s => CommonOperations.GetSourceVm(s, sourceVmId)) != null)
            {
                throw Fault(serverEventMajorCode, ServerEventMinorCode.RVM_SOURCE_VM_ALREADY_EXIST, sourceVmId.ToString());
            }
        }

        /// <summary>
        /// A Guid is passed as a value and always holds one: a request that leaves the id out
        /// arrives with Guid.Empty, which ValidateGuidNotEmpty refuses.
        /// </summary>
        public void ValidateGuidIsNotNull(Guid guid, ServerEventMajorCode serverEventMajorCode)
        {
        }

        public void ValidateUsernameIsNotNull(string username, ServerEventMajorCode serverEventMajorCode)
        {
            if (username == null)
            {
                throw Fault(serverEventMajorCode, ServerEventMinorCode.USER_CANNOT_BE_NULL);
            }
        }

        public RvmInstance ValidateInstanceExist(Guid instanceId, ServerEventMajorCode serverEventMajorCode)
        {
            RvmInstance instance = Storage.RunQuery(s => CommonOperations.GetInstance(s, instanceId));
            if (instance == null)
            {
                throw Fault(serverEventMajorCode, ServerEventMinorCode.NO_RVM_INSTANCE_FOUND, instanceId.ToString());
            }
            return instance;
        }

        public ActiveDirectoryEntity ValidateUserByUsernameIsInActiveDirectory(string username, ServerEventMajorCode serverEventMajorCode)
        {
            ActiveDirectoryEntity user = Storage.RunQuery(s => CommonOperations.GetActiveDirectoryUserByUsername(s, username));
            if (user == null)
            {
                throw Fault(serverEventMajorCode, ServerEventMinorCode.NO_USER_MATCHES, username);
            }
            return user;
        }

        public ActiveDirectoryEntity ValidateUserBySidIsInActiveDirectory(string sid, ServerEventMajorCode serverEventMajorCode)
        {
            ActiveDirectoryEntity user = Storage.RunQuery(s => CommonOperations.GetActiveDirectoryUserBySid(s, sid));
            if (user == null)
            {
                throw Fault(serverEventMajorCode, ServerEventMinorCode.NO_USER_MATCHES, sid);
            }
            return user;
        }

        public void ValidateSourceVmNameAlreadyExists(string sourceVmName, long sourceVmId, ServerEventMajorCode serverEventMajorCode)
        {
            if (Storage.RunQuery(s => CommonOperations.GetSourceVmByName(s, sourceVmName, sourceVmId)) != null)
            {
                throw Fault(serverEventMajorCode, ServerEventMinorCode.RVM_SOURCE_VM_NAME_ALREADY_EXIST, sourceVmName);
            }
        }

        public void ValidateRestrictionNameAlreadyExists(string restrictionName, long restrictionId, ServerEventMajorCode serverEventMajorCode)
        {
            if (Storage.RunQuery(s => CommonOperations.GetRvmRestrictionByName(s, restrictionName, restrictionId)) != null)
            {
                throw Fault(serverEventMajorCode, ServerEventMinorCode.RVM_RESTRICTION_NAME_ALREADY_EXIST, restrictionName);
            }
        }

        public void ValidateRvmEntitlementNameAlreadyExists(string name, string oldName, ServerEventMajorCode serverEventMajorCode)
        {
            if (Storage.RunQuery(s => CommonOperations.GetRvmEntitlementByName(s, name, oldName)) != null)
            {
                throw Fault(serverEventMajorCode, ServerEventMinorCode.RVM_ENTITLEMENT_NAME_ALREADY_EXIST, name);
            }
        }

        public void ValidateRvmEntitlementNameNotEmpty(string name, ServerEventMajorCode serverEventMajorCode)
        {
            if (string.IsNullOrEmpty(name) || name.Trim().Length == 0)
            {
                throw Fault(serverEventMajorCode, ServerEventMinorCode.RVM_ENTITLEMENT_NAME_IS_EMPTY);
            }
        }

        public void ValidateGuidNotEmpty(Guid guid, ServerEventMajorCode serverEventMajorCode)
        {
            if (guid == Guid.Empty)
            {
                throw Fault(serverEventMajorCode, ServerEventMinorCode.GUID_CANNOT_BE_EMPTY);
            }
        }

        /// <summary>
        /// The user is entitled when the entitlement names the user or a group the user belongs to.
        /// </summary>
        public void ValidateEntitlementPermissionsForUser(RvmEntitlement entitlement, string username, ServerEventMajorCode serverEventMajorCode)
        {
            ICollection<ActiveDirectoryEntity> entities = entitlement.ADEntities ?? new List<ActiveDirectoryEntity>();
            if (entities.Any(entity => !entity.IsGroup && string.Equals(entity.Username, username, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }
            bool byGroup = Storage.RunQuery(s =>
                {
                    ActiveDirectoryEntity user = CommonOperations.GetActiveDirectoryUserByUsername(s, username);
                    return user != null && CommonOperations.GetMembershipGroupsBySid(s, user.Sid).Any(group => entities.Any(entity => entity.IsGroup && entity.ID == group.ID));
                });
            if (!byGroup)
            {
                throw Fault(serverEventMajorCode, ServerEventMinorCode.NO_USER_PERMISSIONS_TO_ENTITLEMENT, username, entitlement.Name);
            }
        }

        public IList<RvmInstance> ValidateInstancesExist(IList<Guid> instanceIds, ServerEventMajorCode serverEventMajorCode)
        {
            IList<RvmInstance> instances = Storage.RunQuery(s => instanceIds.Select(id => CommonOperations.GetInstance(s, id)).Where(instance => instance != null).ToList());
            ValidateExists(instanceIds, instances, instance => instance.Guid, ServerEventMinorCode.NO_RVM_INSTANCE_FOUND, serverEventMajorCode);
            return instances;
        }

        /// <summary>
        /// An instance that joins a domain needs the account that joins it.
        /// </summary>
        public void ValidateDomainInfoIntegrity(Guid instanceId, ServerEventMajorCode serverEventMajorCode)
        {
            DomainInfo domainInfo = ValidateInstanceExist(instanceId, serverEventMajorCode).DomainInfo;
            if (domainInfo.DomainMember && (string.IsNullOrEmpty(domainInfo.User) || domainInfo.Password == null))
            {
                throw Fault(serverEventMajorCode, ServerEventMinorCode.INSUFFICIENT_DOMAIN_JOIN_CONFIGURATION, instanceId.ToString());
            }
        }

        /// <summary>
        /// Returns the SID of the Windows user calling, when that user is userName; a call that
        /// carries no Windows user returns null, and the user is then looked up by name. A caller
        /// other than userName is refused.
        /// </summary>
        public string ValidateUsernameEqualsToTheExecutorUser(string userName, ServerEventMajorCode serverEventMajorCode)
        {
            WindowsIdentity executor = GetExecutor();
            if (executor == null || executor.User == null)
            {
                return null;
            }
            string executorName = StripDomain(executor.Name);
            if (!string.Equals(executorName, userName, StringComparison.OrdinalIgnoreCase))
            {
                throw Fault(serverEventMajorCode, ServerEventMinorCode.RVM_USER_MISMATCH, executorName, userName);
            }
            return executor.User.Value;
        }

        private static WindowsIdentity GetExecutor()
        {
            ServiceSecurityContext context = ServiceSecurityContext.Current;
            if (context == null || context.IsAnonymous || context.WindowsIdentity == null || context.WindowsIdentity.IsAnonymous)
            {
                return null;
            }
            return context.WindowsIdentity;
        }

        private static string StripDomain(string name)
        {
            return name.Substring(name.LastIndexOf('\\') + 1);
        }

        /// <summary>
        /// The key of a wiped instance may be dropped; one not marked for wipe is refused.
        /// </summary>
        public void ValidateInstanceWiped(RvmInstanceBase instance, ServerEventMajorCode serverEventMajorCode)
        {
            if (!instance.Wiped)
            {
                throw Fault(serverEventMajorCode, ServerEventMinorCode.VM_IS_NOT_PENDING_WIPE, instance.Guid.ToString());
            }
        }

        /// <summary>
        /// An archived instance keeps its status; a revoked one may only be made active again.
        /// </summary>
        public RvmInstance ValidateInstanceStatusAllowedToChange(Guid instanceId, RvmInstanceState state, ServerEventMajorCode serverEventMajorCode)
        {
            RvmInstance instance = ValidateInstanceNotArchived(instanceId, serverEventMajorCode);
            if (instance.Revoked && state != RvmInstanceState.Active)
            {
                throw Fault(serverEventMajorCode, ServerEventMinorCode.RVM_INSTANCE_REVOKED, instanceId.ToString());
            }
            return instance;
        }

        /// <summary>
        /// Archiving marks the instance obsolete.
        /// </summary>
        public RvmInstance ValidateInstanceNotArchived(Guid instanceId, ServerEventMajorCode serverEventMajorCode)
        {
            RvmInstance instance = ValidateInstanceExist(instanceId, serverEventMajorCode);
            if (instance.Obsolete)
            {
                throw Fault(serverEventMajorCode, ServerEventMinorCode.RVM_INSTANCE_ARCHIVED, instanceId.ToString());
            }
            return instance;
        }

        public RvmInstance ValidateInstanceNotRevoked(Guid instanceId, ServerEventMajorCode serverEventMajorCode)
        {
            RvmInstance instance = ValidateInstanceExist(instanceId, serverEventMajorCode);
            if (instance.Revoked)
            {
                throw Fault(serverEventMajorCode, ServerEventMinorCode.RVM_INSTANCE_REVOKED, instanceId.ToString());
            }
            return instance;
        }

        public void ValidateAllCertificatesExists(IList<long> certificateIds, ServerEventMajorCode serverEventMajorCode)
        {
            IList<Certificate> certificates = Storage.RunQuery(s => CommonOperations.GetCertificates(s, certificateIds));
            ValidateExists(certificateIds, certificates, certificate => certificate.ID, ServerEventMinorCode.CERTIFICATES_NOT_EXIST, serverEventMajorCode);
        }

        public void ValidateLdapPathExists(string ldapPath, ServerEventMajorCode serverEventMajorCode)
        {
            bool exists;
            try
            {
                exists = DirectoryEntry.Exists(ldapPath);
            }
            catch (Exception e)
            {
                logger.Warn("Failed to query " + ldapPath, e);
                exists = false;
            }
            if (!exists)
            {
                throw Fault(serverEventMajorCode, ServerEventMinorCode.AD_LDAP_QUERY_FAILED, ldapPath);
            }
        }

        #endregion

        #region Servers and Mongo

        /// <summary>
        /// Removing the given servers must leave a management server.
        /// </summary>
        public void ValidateLastManagementNode(IList<int> serverIds, ServerEventMajorCode serverEventMajorCode)
        {
            IList<ServerNode> nodes = Storage.RunQuery(s => CommonOperations.GetServerNodeList(s));
            if (nodes.Where(node => node.Management && !node.Obsolete).All(node => serverIds.Contains(node.ID)))
            {
                throw Fault(serverEventMajorCode, ServerEventMinorCode.LAST_MANAGEMENT_COULD_NOT_BE_REMOVED);
            }
        }

        /// <summary>
        /// Reported as a failure to move the Mongo volume.
        /// </summary>
        public void ValidateVolumeHasEnoughDiskSpaceForMongoNode(Volume volume, long replicaNodeSize)
        {
            if (volume.FreeSpace < replicaNodeSize)
            {
                throw Fault(ServerEventMajorCode.MOVE_MONGO_VOLUME_FAILED, ServerEventMinorCode.NOT_ENOUGH_DISK_SPACE, volume.Name, replicaNodeSize.ToString());
            }
        }

        public void ValidateMongoReplicaIsHealthy(bool isHealthy)
        {
            if (!isHealthy)
            {
                throw Fault(ServerEventMajorCode.MOVE_MONGO_VOLUME_FAILED, ServerEventMinorCode.REPLICA_IS_UNAVAILABLE);
            }
        }

        /// <summary>
        /// The Mongo data goes to the root of a drive or share, e.g. "E:\".
        /// </summary>
        public void ValidateTargetPathIsRoot(String newVolume)
        {
            string root = Path.GetPathRoot(newVolume);
            if (string.IsNullOrEmpty(root) || !string.Equals(AsFolder(root), AsFolder(newVolume), StringComparison.OrdinalIgnoreCase))
            {
                throw Fault(ServerEventMajorCode.MOVE_MONGO_VOLUME_FAILED, ServerEventMinorCode.PATH_IS_NOT_ROOT, newVolume);
            }
        }

        #endregion

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeInformation(string rootPathName, StringBuilder volumeNameBuffer, int volumeNameSize, out uint volumeSerialNumber,
                                                        out uint maximumComponentLength, out uint fileSystemFlags, StringBuilder fileSystemNameBuffer, int fileSystemNameSize);
    }
}
