namespace Ralsalia.Server.Common.Management.Server.Server.Modules {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Ralsalia.Common.Events;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;
    using Ralsalia.Server.Common.Database;
    using Ralsalia.Server.Common.Entities;

    /// <summary>
    /// The admin calls that apply, enforce and capture layers: applying what download-only
    /// assignments brought down, enforcing the assigned layers, capturing a layer, the reference
    /// CVD made from a base image, and the layers a device's upgrade codes call for.
    /// </summary>
    public partial class AdminApiLogic : IAdminApiLogic {

        /// <summary>
        /// The base layers that download-only migrations brought down are assigned for real, one
        /// task per base layer; the last task is returned. The domain details stay the ones the
        /// download-only assignment was given.
        /// </summary>
        public Task ApplyMigrationAssignment(IList<long> ids, bool onlyCompleted) {
            return ApplyBaseLayers(ids, onlyCompleted, new AssignBiFlags { Migrate = true, ApplyOnly = true, KeepDomainInfo = true });
        }

        public Task ApplyProvisioningAssignment(IList<long> ids, bool onlyCompleted) {
            return ApplyBaseLayers(ids, onlyCompleted, new AssignBiFlags { Provisioning = true, ApplyOnly = true, KeepDomainInfo = true });
        }

        private Task ApplyBaseLayers(IList<long> ids, bool onlyCompleted, AssignBiFlags assignFlags) {
            var data = storage.RunQuery(s => managementStorageOperations.GetCvdsForApply(s, ids, onlyCompleted, assignFlags.Migrate));
            Task result = null;
            foreach (var kvp in data) {
                result = AssignBi(kvp.Value.ToDictionary(id => id, id => (DomainInfo)null), new List<PvdId>(), kvp.Key, assignFlags);
            }
            return result;
        }

        /// <summary>
        /// Each layer assignment the download-only assignments named is applied under a task of
        /// its own.
        /// </summary>
        public IList<Task> ApplyLayerDownloadAssignment(IList<long> ids, bool onlyCompleted) {
            var data = storage.RunQuery(s => managementStorageOperations.GetAssignmentPairsForApply(s, ids, onlyCompleted));
            return data.Select(kvp => ApplyAssignmentTask(new Dictionary<LayerAssignment, IList<PvdId>> { { kvp.Key, kvp.Value } },
                                                          new AssignBiFlags { ApplyOnly = true, KeepDomainInfo = true }))
                       .ToList();
        }

        /// <summary>
        /// All the assignments of a download-only task are applied the way the task brought them
        /// down: a migration or a provisioning as such, layers as layers.
        /// </summary>
        public Task ApplyLayerDownloadTask(TaskId taskId, bool onlyCompleted) {
            var task = validate.TaskExists(taskId, ServerEventMajorCode.ASSIGN_BI_FAILED);
            IList<long> ids = storage.RunQuery(s => managementStorageOperations.GetTaskAssignments(s, taskId).Select(a => a.ID).ToList());
            if (task.Name == TaskName.MigrateDownloadOnly) {
                return ApplyMigrationAssignment(ids, onlyCompleted);
            }
            if (task.Name == TaskName.DeviceProvisioningDownloadOnly) {
                return ApplyProvisioningAssignment(ids, onlyCompleted);
            }
            return ApplyLayerDownloadAssignment(ids, onlyCompleted).LastOrDefault();
        }

        /// <summary>
        /// The CVDs that pass the enforce checks get their assigned base and app layers again
        /// under one task; the blocked ones get applied assignments of what they hold.
        /// </summary>
        public Task EnforceAllLayers(IList<PvdId> pvdIds, IList<PvdId> blocked, bool mCleanup, bool isReference) {
            assignmentCompatibilityVerifier.VerifyAction(() => verifier.ValidateBaseLayerEnforcement(pvdIds), ServerEventMajorCode.ENFORCE_BI_FAILED);
            return storage.RunUpdate(s => {
                var cvds = PerformBasicEnforceValidations(s, pvdIds, pvdIds.Count, mCleanup, isReference);
                var task = taskMonitor.CreateEnforceBiTask(CvdListToCvdIdList(cvds));
                if (blocked.Any()) {
                    managementStorageOperations.CreateBlockedAssignmentsForEnforce(s, managementStorageOperations.GetCvdsWithContainersAndVolumesAndBIs(s, blocked), task);
                }
                baseImagesStore.EnforceBaseImage(s, cvds, task.TaskId, mCleanup, new AssignBiFlags { IsReference = isReference });
                return task;
            });
        }

        public Task CaptureLayer(PvdId pvdId, int? biId, string name, string description, ImageVersion version, LayerType layerType, IList<LicenseKey> licenseKeys) {
            return baseImagesStore.CaptureLayer(pvdId, biId, name, description, version, layerType, licenseKeys);
        }

        /// <summary>
        /// A new reference CVD is made for the device on a volume that holds the base image, and
        /// the task that lays the base image down in it is queued.
        /// </summary>
        public Task CreateReferenceCvdFromBi(ImageIdentifier baseImageIdentifier, ContainerId containerId, PolicyIdentifier policyIdentifier, out PvdId cvdId) {
            BaseImage baseImage = null;
            Volume volume = null;
            storage.RunQuery(s => {
                baseImage = commonStorageOperations.GetBaseImageByBiIdentifier(s, baseImageIdentifier, false);
                validate.BaseImageExists(baseImageIdentifier, baseImage, ServerEventMajorCode.CREATE_CVD_FROM_BI_FAILED);
                volume = commonStorageOperations.GetLayerVolumes(s, baseImageIdentifier).FirstOrDefault();
                return baseImage;
            });
            validate.ValidateVolumeNotNull(volume, ServerEventMajorCode.CREATE_CVD_FROM_BI_FAILED);
            assignmentCompatibilityVerifier.VerifyAction(() => ValidateCreateReferenceCvdFromBi(containerId, baseImageIdentifier).AssignmentCompatibilityValidationResult,
                                                         ServerEventMajorCode.CREATE_CVD_FROM_BI_FAILED);

            var pairs = cvdStore.AssignContainersToNewCvds(new[] { containerId }, policyIdentifier, null, new ImageIdentifier[0], volume.Id, true,
                                                           ActionFlags.None, ServerEventMajorCode.CREATE_CVD_FROM_BI_FAILED);
            cvdId = pairs[0].CvdId;
            var task = taskMonitor.CreateReferenceCvdFromBiTask(baseImage);
            return StoreWorkQueueId(task, taskCreator.CreateReferenceCvdFromBi(task, baseImageIdentifier, cvdId));
        }

        /// <summary>
        /// The work task the CVD has in the queue, or Reserved when it has none.
        /// </summary>
        public WorkTasks GetRunningCvdTask(PvdId pvdId) {
            var types = ((WorkTasks[])Enum.GetValues(typeof(WorkTasks))).Where(t => t != WorkTasks.Reserved).ToArray();
            var entity = storage.RunQuery(s => commonStorageOperations.GetTasksForCvd(s, pvdId, types)).FirstOrDefault();
            return entity == null ? WorkTasks.Reserved : entity.Type;
        }

        /// <summary>
        /// The devices' CVDs are marked for a full scan, which rebuilds the device's local cache,
        /// and the devices are woken to start it.
        /// </summary>
        public void RebuildLocalCache(IList<ContainerId> containerIds) {
            IList<string> failed = new List<string>();
            storage.RunUpdate(s => {
                var containers = commonStorageOperations.GetContainers(s, containerIds);
                validate.ValidateContainerExists(containerIds, containers, ServerEventMajorCode.REBUILD_CACHE_FAILED);
                var cvds = containers.Where(c => c.Pvd != null).Select(c => c.Pvd).ToList();
                commonStorageOperations.SetActionFlags(s, cvds, ActionFlags.FullScan);
                RunWakeUp(containers, false);
                failed = ObjectSelector.SelectFailedContainers(containerIds, containers);
            });
            ThrowOnFailDevices(failed, ServerEventMajorCode.REBUILD_CACHE_FAILED);
        }

        /// <summary>
        /// The highest version of each layer whose upgrade codes are all installed on the device
        /// (its updates aside), for the device's OS.
        /// </summary>
        public IList<BaseImageInfo> ListHighestVersionLayerPerBiidUsingUpgradeCodesFromDevice(ContainerId deviceId) {
            return storage.RunQuery(s => LayerUpgradeCandidates(s, deviceId).ToBiInfoList());
        }

        /// <summary>
        /// Of those, the app layers that are newer versions of app layers the device's CVD holds.
        /// </summary>
        public IList<BaseImageInfo> GetUpdateCandidateAppLayersForDevice(ContainerId deviceId) {
            return storage.RunQuery(s => {
                var cvd = commonStorageOperations.GetCvdWithLayersAndVolume(s, deviceId);
                var held = cvd == null ? new List<BaseImage>() : commonStorageOperations.GetCvdActualAppLayers(s, cvd.PvdId);
                return LayerUpgradeCandidates(s, deviceId)
                    .Where(l => l.LayerType != LayerType.Base && held.Any(h => h.BIID == l.BIID && h.GetVersion() < l.GetVersion()))
                    .ToBiInfoList();
            });
        }

        private IList<BaseImage> LayerUpgradeCandidates(NHibernate.ISession s, ContainerId deviceId) {
            var device = commonStorageOperations.GetContainerWithObjects(s, deviceId);
            validate.DeviceExists(device, deviceId, ServerEventMajorCode.ASSIGN_BI_FAILED);
            var layers = managementStorageOperations.ListHighestVersionLayersPerBiid(s);
            var candidates = managementStorageOperations.CalculateLayerUpgradeCandidates(s, layers.Select(l => l.ID).ToList(),
                                                                                         ExtractUpgradeCodesWithoutUpdates(device), (OSVersion)device.OSVersion);
            return layers.Where(l => candidates.Contains(l.ID)).ToList();
        }

        /// <summary>
        /// The names of the Office licenses the device reports, or null when it reports none.
        /// </summary>
        private static IEnumerable<string> GetCharacteristicKeys(ContainerCharacteristics characteristics) {
            if (characteristics == null || characteristics.ValidationData == null || characteristics.ValidationData.OfficeLicense == null) {
                return null;
            }
            return characteristics.ValidationData.OfficeLicense.Select(l => l.Name).ToList();
        }

        private static IList<LicenseKey> GetLicenseKeys(IEnumerable<string> keysFromCharacteristics, IEnumerable<LicenseKey> previousLicenseKeys) {
            return LiceneKeyDefaultHelper.GetKeys(keysFromCharacteristics, previousLicenseKeys);
        }
    }
}
