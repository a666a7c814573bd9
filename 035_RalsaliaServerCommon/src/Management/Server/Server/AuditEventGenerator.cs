using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Entities;

namespace Ralsalia.Server.Common.Management.Server.Server
{
    /// <summary>
    /// Writes the audit trail: one AuditEvent per action, or one per CVD, device or other object
    /// the action names, stamped with the calling user and the UTC time. The event names the CVD,
    /// device, layer, policy, rules or task it concerns where there is one, and its details name
    /// the rest of the arguments. Passwords and domain credentials are never written.
    /// </summary>
    public class AuditEventGenerator : IAuditEventGenerator
    {
        private readonly IStorage storage;
        private readonly IManagementStorageOperations managementStorageOperations;
        private readonly ICommonStorageOperations commonStorageOperations;

        public AuditEventGenerator(IStorage storage, IManagementStorageOperations managementStorageOperations, ICommonStorageOperations commonStorageOperations)
        {
            this.storage = storage;
            this.managementStorageOperations = managementStorageOperations;
            this.commonStorageOperations = commonStorageOperations;
        }

        public AuditEventGenerator(ElementNameUtil elementNameUtil)
            : this(elementNameUtil.storage, elementNameUtil.managementStorageOperations, elementNameUtil.commonStorageOperations)
        {
        }

        #region Writing

        internal static string UserName()
        {
            var context = ServiceSecurityContext.Current;
            if (context != null && context.WindowsIdentity != null)
            {
                return context.WindowsIdentity.Name;
            }
            var principal = Thread.CurrentPrincipal;
            return principal != null && !string.IsNullOrEmpty(principal.Identity.Name) ? principal.Identity.Name : Environment.UserName;
        }

        private static string Join<T>(IEnumerable<T> items)
        {
            return items == null ? string.Empty : string.Join(", ", items.Select(x => Convert.ToString(x)));
        }

        private static AuditEvent Event(AuditEventCodes code, string details)
        {
            return new AuditEvent
                {
                    Time = DateTime.UtcNow,
                    Username = UserName(),
                    Operation = new AuditOperationCode { Id = (long)code, String = code.ToString() },
                    Details = details ?? string.Empty
                };
        }

        private static int? TaskOf(TaskInfo taskInfo)
        {
            return taskInfo == null || taskInfo.TaskId == null ? (int?)null : taskInfo.TaskId.Id;
        }

        private void Write(IList<AuditEvent> events)
        {
            if (events.Count > 0)
            {
                storage.RunUpdate(s => managementStorageOperations.AddAuditEvents(s, events));
            }
        }

        private void Audit(AuditEventCodes code, string details, long? cvdId = null, long? containerId = null, int? baseImageId = null,
                           int? policyId = null, int? biRulesId = null, int? taskId = null)
        {
            var e = Event(code, details);
            e.CvdId = cvdId;
            e.ContainerId = containerId;
            e.BaseImageId = baseImageId;
            e.PolicyId = policyId;
            e.BiRulesId = biRulesId;
            e.TaskId = taskId;
            Write(new List<AuditEvent> { e });
        }

        private void ForEach<T>(AuditEventCodes code, IEnumerable<T> items, Func<T, string> details, Action<T, AuditEvent> identify)
        {
            var events = new List<AuditEvent>();
            foreach (T item in items ?? new T[0])
            {
                var e = Event(code, details(item));
                identify(item, e);
                events.Add(e);
            }
            Write(events);
        }

        private void ForCvds(AuditEventCodes code, IEnumerable<PvdId> cvds, string details, int? taskId = null, int? baseImageId = null, int? policyId = null)
        {
            ForEach(code, cvds, x => details, (x, e) =>
                {
                    e.CvdId = x.Id;
                    e.TaskId = taskId;
                    e.BaseImageId = baseImageId;
                    e.PolicyId = policyId;
                });
        }

        private void ForDevices(AuditEventCodes code, IEnumerable<ContainerId> devices, string details, int? baseImageId = null, int? policyId = null)
        {
            ForEach(code, devices, x => details, (x, e) =>
                {
                    e.ContainerId = x.Id;
                    e.BaseImageId = baseImageId;
                    e.PolicyId = policyId;
                });
        }

        private void ForObjects<T>(AuditEventCodes code, IEnumerable<T> items, string details)
        {
            ForEach(code, items, x => details + x, (x, e) => { });
        }

        private static int? Layer(ImageIdentifier identifier)
        {
            return identifier == null ? (int?)null : identifier.Guid;
        }

        private static int? Policy(PolicyIdentifier identifier)
        {
            return identifier == null ? (int?)null : identifier.Guid;
        }

        private static string Layers(IList<ImageIdentifier> added, IList<ImageIdentifier> removed)
        {
            return "Added layers: " + Join(added) + "; removed layers: " + Join(removed);
        }

        #endregion

        #region Collections, groups, policies and rules

        public void AuditAddCollection(string name) { Audit(AuditEventCodes.ADD_COLLECTION, "Collection: " + name); }

        public void AuditAddCvdsToCollection(CollectionId collectionId, IList<PvdId> pvdIds)
        {
            ForCvds(AuditEventCodes.ADD_CVDS_TO_COLLECTION, pvdIds, "Collection: " + collectionId);
        }

        public void AuditRemoveCvdsFromCollection(CollectionId collectionId, IList<PvdId> pvds)
        {
            ForCvds(AuditEventCodes.REMOVE_CVDS_FROM_COLLECTION, pvds, "Collection: " + collectionId);
        }

        public void AuditChangeCvdCollections(PvdId pvdId, IList<CollectionId> collectionsRemovedFrom, IList<CollectionId> collectionsAddedTo)
        {
            if (collectionsRemovedFrom != null && collectionsRemovedFrom.Count > 0)
            {
                Audit(AuditEventCodes.REMOVE_CVDS_FROM_COLLECTION, "Collections: " + Join(collectionsRemovedFrom), pvdId.Id);
            }
            if (collectionsAddedTo != null && collectionsAddedTo.Count > 0)
            {
                Audit(AuditEventCodes.ADD_CVDS_TO_COLLECTION, "Collections: " + Join(collectionsAddedTo), pvdId.Id);
            }
        }

        public void AuditRemoveCollection(CollectionId collectionId) { Audit(AuditEventCodes.REMOVE_COLLECTION, "Collection: " + collectionId); }
        public void AuditUpdateCollectionInfo(CollectionId id, string newName) { Audit(AuditEventCodes.UPDATE_COLLECTION_INFO, "Collection: " + id + ", name: " + newName); }

        public void AuditAssignPolicyToCollection(CollectionId collectionId, PolicyIdentifier identifier)
        {
            Audit(AuditEventCodes.ASSIGN_POLICY_TO_COLLECLTION, "Collection: " + collectionId + ", policy: " + identifier, policyId: Policy(identifier));
        }

        public void AuditAddGroup(String name, RoleId roleId) { Audit(AuditEventCodes.ADD_GROUP, "Group: " + name + ", role: " + roleId); }
        public void AuditRemoveGroups(IList<GroupId> groupIds) { ForObjects(AuditEventCodes.REMOVE_GROUP, groupIds, "Group: "); }
        public void AuditAddPolicy(string name) { Audit(AuditEventCodes.ADD_POLICY, "Policy: " + name); }
        public void AuditUpgradePolicy(PolicyIdentifier policyIdentifier) { Audit(AuditEventCodes.UPGRADE_POLICY, "Policy: " + policyIdentifier, policyId: Policy(policyIdentifier)); }
        public void AuditUpdatePolicy(PolicyIdentifier identifier) { Audit(AuditEventCodes.UPDATE_POLICY_CONTENT, "Policy: " + identifier, policyId: Policy(identifier)); }

        public void AuditUpdatePolicyInfo(PolicyIdentifier identifier, String newName)
        {
            Audit(AuditEventCodes.UPDATE_POLICY_INFO, "Policy: " + identifier + ", name: " + newName, policyId: Policy(identifier));
        }

        public void AuditAssignPolicy(PolicyIdentifier policyIdentifier, IList<PvdId> pvd)
        {
            ForCvds(AuditEventCodes.ASSIGN_POLICY, pvd, "Policy: " + policyIdentifier, policyId: Policy(policyIdentifier));
        }

        public void AuditRemovePolicies(IList<PolicyIdentifier> policyIdentifiers)
        {
            ForEach(AuditEventCodes.REMOVE_POLICY, policyIdentifiers, x => "Policy: " + x, (x, e) => e.PolicyId = Policy(x));
        }

        public void AuditSetFactoryPolicy() { Audit(AuditEventCodes.SET_FACTORY_POLICY, null); }
        public void AuditAddBiRules(string name) { Audit(AuditEventCodes.ADD_BI_RULES, "Rules: " + name); }
        public void AuditSetAsDefaultBiRules(BIRulesId biRulesId) { Audit(AuditEventCodes.SET_BI_RULES_DEFAULT, "Rules: " + biRulesId.Id, biRulesId: biRulesId.Id); }
        public void AuditUpdateBiRulesInfo(BIRulesId biRulesId, String newName) { Audit(AuditEventCodes.UPDATE_BI_RULES_INFO, "Rules: " + biRulesId.Id + ", name: " + newName, biRulesId: biRulesId.Id); }

        public void AuditRemoveBiRules(IList<BIRulesId> biRulesIds)
        {
            ForEach(AuditEventCodes.REMOVE_BI_RULES, biRulesIds, x => "Rules: " + x.Id, (x, e) => e.BiRulesId = x.Id);
        }

        public void AuditTestBiRulesDraft(BIRulesId biRulesId, PvdId pvdId, ImageIdentifier biIdentifier, IList<ImageIdentifier> layers)
        {
            Audit(AuditEventCodes.TEST_BI_RULES, "Base layer: " + biIdentifier + "; layers: " + Join(layers), pvdId.Id, baseImageId: Layer(biIdentifier), biRulesId: biRulesId.Id);
        }

        #endregion

        #region Layers

        public void AuditCaptureLayer(string name, PvdId pvdId, int? baseImageId, ImageVersion version, LayerType layerType, TaskInfo taskInfo)
        {
            Audit(layerType == LayerType.App ? AuditEventCodes.CAPTURE_APP_LAYER : AuditEventCodes.CAPTURE_BI, "Layer: " + name + " " + version,
                  pvdId.Id, baseImageId: baseImageId, taskId: TaskOf(taskInfo));
        }

        public void AuditRemoveBaseImageVersion(IList<ImageIdentifier> imageIdentifiers)
        {
            ForEach(AuditEventCodes.REMOVE_BI_VERSION, imageIdentifiers, x => "Layer: " + x, (x, e) => e.BaseImageId = Layer(x));
        }

        public void AuditUpdateBaseImageInfo(ImageIdentifier imageIdentifier, String name) { Audit(AuditEventCodes.UPDATE_BI_INFO, "Layer: " + imageIdentifier + ", name: " + name, baseImageId: Layer(imageIdentifier)); }
        public void AuditCancelBiDownload(IList<PvdId> pvdIdList) { ForCvds(AuditEventCodes.CANCEL_BI, pvdIdList, null); }
        public void AuditEnforceBi(IList<PvdId> pvdIds, bool mcleanup) { ForCvds(mcleanup ? AuditEventCodes.M_CLEANUP : AuditEventCodes.ENFORCE_BI, pvdIds, null); }

        public void AuditEnforceAllLayers(IList<CollectionId> collectionIds, bool mCleanup)
        {
            ForObjects(mCleanup ? AuditEventCodes.M_CLEANUP_TO_COLLECTION : AuditEventCodes.ENFORCE_BI, collectionIds, "Collection: ");
        }

        public void AuditAssignBi(ImageIdentifier biIdentifier, IList<PvdId> ids, bool downloadOnly)
        {
            ForCvds(downloadOnly ? AuditEventCodes.DOWNLOAD_ONLY_BASE_LAYER : AuditEventCodes.ASSIGN_BASE_LAYER, ids, "Base layer: " + biIdentifier, baseImageId: Layer(biIdentifier));
        }

        public void AuditUpdateLayers(IList<ImageIdentifier> addedLayerIds, IList<ImageIdentifier> removedLayerIds, IList<PvdId> ids, bool downloadOnly)
        {
            ForCvds(downloadOnly ? AuditEventCodes.DOWNLOAD_ONLY_APP_LAYERS : AuditEventCodes.UPDATE_APP_LAYERS, ids, Layers(addedLayerIds, removedLayerIds));
        }

        public void AuditMigrate(ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers, IDictionary<PvdId, DomainInfo> migrationPairs, bool downloadOnly)
        {
            ForCvds(downloadOnly ? AuditEventCodes.MIGRATE_DOWNLOAD_ONLY : AuditEventCodes.MIGRATE, migrationPairs == null ? null : migrationPairs.Keys,
                    "Base layer: " + biIdentifier + "; app layers: " + Join(appLayerIdentifiers), baseImageId: Layer(biIdentifier));
        }

        public void AuditRemoveAppLayer(IList<PvdId> pvdIds) { ForCvds(AuditEventCodes.REMOVE_APP_LAYER, pvdIds, null); }
        public void AuditCancelLayerAssignments(IList<long> assignmentIds) { ForObjects(AuditEventCodes.CANCEL_APP_LAYER, assignmentIds, "Assignment: "); }
        public void AuditAddStaticMinimalSet() { Audit(AuditEventCodes.ADD_STATIC_MIN_SET, null); }
        public void AuditRemoveStaticMinimalSet() { Audit(AuditEventCodes.REMOVE_STATIC_MIN_SET, null); }
        public void AuditAddDesktopInstaller() { Audit(AuditEventCodes.ADD_DESKTOP_INSTALLER, null); }
        public void AuditAddCommonFilesList() { Audit(AuditEventCodes.ADD_COMMON_FILES_LIST, null); }

        public void AuditSetBiLicenseKeys(ImageIdentifier biIdentifier, IList<LicenseKey> changedKeys)
        {
            Audit(AuditEventCodes.EDIT_BI_LICENSE_KEY, "Layer: " + biIdentifier + ", changed keys: " + (changedKeys == null ? 0 : changedKeys.Count), baseImageId: Layer(biIdentifier));
        }

        public void AuditStartAppLayerCapture(ContainerId containerId, TaskInfo taskInfo) { Audit(AuditEventCodes.START_APP_LAYER_RECORDING, null, containerId: containerId.Id, taskId: TaskOf(taskInfo)); }
        public void AuditAppLayerCaptureFromVirtualDisk(String virtualDiskPath) { Audit(AuditEventCodes.CREATE_APP_LAYER_FROM_VIRTUAL_DISK, "Virtual disk: " + virtualDiskPath); }
        public void AuditImportLayer(BaseImage layer) { Audit(AuditEventCodes.IMPORT_LAYER, "Layer: " + layer.Name, baseImageId: layer.ID); }
        public void AuditExportLayer(BaseImage layer) { Audit(AuditEventCodes.EXPORT_LAYER, "Layer: " + layer.Name, baseImageId: layer.ID); }
        public void AuditCloneLayers(int targetVolume, IList<ImageIdentifier> layers) { Audit(AuditEventCodes.CLONE_LAYERS, "Volume: " + targetVolume + "; layers: " + Join(layers)); }
        public void AuditImportLayerGroups(IList<LayerGroupInfo> layerGroups) { Audit(AuditEventCodes.IMPORT_LAYER_GROUPS, "Layer groups: " + Join(layerGroups == null ? null : layerGroups.Select(g => g.Name))); }

        #endregion

        #region CVDs and devices

        public void AuditRejectContainers(IList<ContainerId> containerIds) { ForDevices(AuditEventCodes.REJECT_DEVICE, containerIds, null); }
        public void AuditForceUpload(ContainerId containerId) { Audit(AuditEventCodes.FORCE_UPLOAD_DEVICE, null, containerId: containerId.Id); }

        public void AuditRemoveCvds(IList<PvdId> pvdIds, IList<TaskInfo> taskInfos)
        {
            var tasks = taskInfos ?? new List<TaskInfo>();
            ForEach(AuditEventCodes.REMOVE_CVD, pvdIds, x => null, (x, e) =>
                {
                    e.CvdId = x.Id;
                    int index = pvdIds.IndexOf(x);
                    e.TaskId = index < tasks.Count ? TaskOf(tasks[index]) : null;
                });
        }

        public void AuditRevertCvd(PvdId cvdId, ExtendedArchiveInfo archive, DomainInfo domainInfo, bool systemOnly, bool allowDecrypted, TaskInfo taskInfo)
        {
            Audit(systemOnly ? AuditEventCodes.REVERT_CVD_SYSTEM_ONLY : AuditEventCodes.REVERT_CVD, "Snapshot: " + archive + ", allow decrypted: " + allowDecrypted,
                  cvdId.Id, taskId: TaskOf(taskInfo));
        }

        public void AuditAssignContainers(AuditEventCodes eventCode, IList<CvdDevicePair> cvdDevicePairsWhichPassedValidations, IList<ContainerId> allDeviceIds, PolicyIdentifier policyId,
                                          ImageIdentifier baseId, IList<ImageIdentifier> layerIds, String activationUser)
        {
            var pairs = cvdDevicePairsWhichPassedValidations ?? new List<CvdDevicePair>();
            string details = "Policy: " + policyId + "; base layer: " + baseId + "; layers: " + Join(layerIds) + (activationUser == null ? string.Empty : "; user: " + activationUser);
            ForEach(eventCode, allDeviceIds, x => details, (x, e) =>
                {
                    var pair = pairs.FirstOrDefault(p => Equals(p.DeviceId, x));
                    e.ContainerId = x.Id;
                    e.CvdId = pair == null || pair.CvdId == null ? (long?)null : pair.CvdId.Id;
                    e.PolicyId = Policy(policyId);
                    e.BaseImageId = Layer(baseId);
                });
        }

        public void AuditAssignContainerToAnExistingCvd(ContainerId deviceId, PvdId pvdId, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayerIds,
                                                        IList<ImageIdentifier> removedLayerIds, DomainInfo info, bool uOnly, bool allowDecrypted, TaskInfo taskInfo)
        {
            Audit(uOnly ? AuditEventCodes.ASSIGN_DEVICE_EXISTING_U_ONLY : AuditEventCodes.ASSIGN_DEVICE_EXISTING,
                  "Base layer: " + biIdentifier + "; " + Layers(addedLayerIds, removedLayerIds) + "; allow decrypted: " + allowDecrypted,
                  pvdId.Id, deviceId.Id, Layer(biIdentifier), taskId: TaskOf(taskInfo));
        }

        public void AuditConfirmRestore(ContainerId containerId, bool systemOnly, bool allowDecrypted)
        {
            Audit(systemOnly ? AuditEventCodes.CONFIRM_RESTORE_SYSTEM_ONLY : AuditEventCodes.CONFIRM_RESTORE, "Allow decrypted: " + allowDecrypted, containerId: containerId.Id);
        }

        public void AuditRemoveContainers(IList<ContainerId> containerIds) { ForDevices(AuditEventCodes.REMOVE_DEVICE, containerIds, null); }

        public void AuditAllowNetworkOperations(IList<ContainerId> containerIds, bool allow)
        {
            ForDevices(allow ? AuditEventCodes.RESUME_NET_OPERATIONS : AuditEventCodes.SUSPEND_NET_OPERATIONS, containerIds, null);
        }

        public void AuditAllowCollectionNetworkOperations(IList<CollectionId> collectionId, bool allow)
        {
            ForObjects(allow ? AuditEventCodes.RESUME_NET_OPERATIONS : AuditEventCodes.SUSPEND_NET_OPERATIONS, collectionId, "Collection: ");
        }

        public void AuditDeviceProvisioning(IList<ContainerId> ids, LayerGroupId layerGroupId, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers, DomainInfo info,
                                            PolicyIdentifier policyIdentifier, bool downloadOnly)
        {
            ForDevices(downloadOnly ? AuditEventCodes.DEVICE_PROVISIONING_DOWNLOAD_ONLY : AuditEventCodes.DEVICE_PROVISIONING, ids,
                       "Layer group: " + (layerGroupId == null ? null : layerGroupId.Id.ToString()) + "; base layer: " + biIdentifier + "; app layers: " + Join(appLayerIdentifiers),
                       Layer(biIdentifier), Policy(policyIdentifier));
        }

        public void AuditDeviceProvisioning(IList<ContainerId> ids, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers, DomainInfo info, PolicyIdentifier policyIdentifier, bool downloadOnly)
        {
            AuditDeviceProvisioning(ids, null, biIdentifier, appLayerIdentifiers, info, policyIdentifier, downloadOnly);
        }

        public void AuditDeviceProvisioning(ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers, PolicyIdentifier policyIdentifier, IDictionary<ContainerId, DomainInfo> devicePairs, bool downloadOnly)
        {
            AuditDeviceProvisioning(devicePairs == null ? null : devicePairs.Keys.ToList(), null, biIdentifier, appLayerIdentifiers, null, policyIdentifier, downloadOnly);
        }

        public void AuditEnableProxy(IList<ContainerId> containerIds, bool proxy) { ForDevices(proxy ? AuditEventCodes.ENABLE_PROXY : AuditEventCodes.DISABLE_PROXY, containerIds, null); }
        public void AuditPauseProxy(IList<ContainerId> containerIds, bool pause) { ForDevices(pause ? AuditEventCodes.PAUSE_PROXY : AuditEventCodes.RESUME_PROXY, containerIds, null); }

        public void AuditConfigureBranchReflector(ContainerId containerId, int connections, int cacheSizeInGb, string[] subnets, string cacheDrive)
        {
            Audit(AuditEventCodes.CONFIGURE_PROXY, "Connections: " + connections + ", cache: " + cacheSizeInGb + " GB on " + cacheDrive + ", subnets: " + Join(subnets),
                  containerId: containerId.Id);
        }

        public void AuditMoveCvdVolume(IList<PvdId> pvdIds, int volId, TaskInfo taskInfo) { ForCvds(AuditEventCodes.MOVE_CVD_VOLUME, pvdIds, "Volume: " + volId, TaskOf(taskInfo)); }
        public void AuditArchiveCvd(IList<PvdId> cvdIds, TaskInfo taskInfo) { ForCvds(AuditEventCodes.ARCHIVE_CVD, cvdIds, null, TaskOf(taskInfo)); }

        public void AuditCreateReferenceCvdFromBi(ImageIdentifier baseImageIdentifier, ContainerId containerId, PvdId cvdId, PolicyIdentifier policyIdentifier)
        {
            Audit(AuditEventCodes.CREATE_REFERENCE_CVD_FROM_BI, "Base layer: " + baseImageIdentifier + ", policy: " + policyIdentifier,
                  cvdId == null ? (long?)null : cvdId.Id, containerId == null ? (long?)null : containerId.Id, Layer(baseImageIdentifier), Policy(policyIdentifier));
        }

        public void AuditRestartContainers(IList<ContainerId> containerIds) { ForDevices(AuditEventCodes.RESTART_DEVICE, containerIds, null); }
        public void AuditRestartCollection(IList<CollectionId> collectionIds) { ForObjects(AuditEventCodes.RESTART_DEVICE, collectionIds, "Collection: "); }
        public void AuditCreateSysReport(IList<ContainerId> containers, SysreportCollectionInfo sysreportCollectionInfo, TaskInfo taskInfo)
        {
            ForEach(AuditEventCodes.COLLECT_SYS_REPORT, containers, x => null, (x, e) => { e.ContainerId = x.Id; e.TaskId = TaskOf(taskInfo); });
        }

        public void AuditSetDriverLibrary(IList<PvdId> pvdIds) { ForCvds(AuditEventCodes.SET_DRIVER_LIBRARY, pvdIds, null); }
        public void AuditSetDriverLibrary(IList<CollectionId> collectionIds) { ForObjects(AuditEventCodes.SET_DRIVER_LIBRARY, collectionIds, "Collection: "); }
        public void AuditUpdateCvdUser(PvdId cvdId, CvdUserBinding updatedBinding) { Audit(AuditEventCodes.UPDATE_CVD_USER, Convert.ToString(updatedBinding), cvdId.Id); }
        public void AuditForceUploadPendingAssignmentDevice(ContainerId deviceId, PvdId cvdId) { Audit(AuditEventCodes.FORCE_UPLOAD_PENDING_ASSIGNMENT_DEVICE, null, cvdId.Id, deviceId.Id); }

        public void AuditImportCvd(IList<CvdDevicePair> pairs, IList<ContainerId> allDeviceIds, PolicyIdentifier uploadPolicyId)
        {
            AuditAssignContainers(AuditEventCodes.IMPORT_CVD, pairs, allDeviceIds, uploadPolicyId, null, null, null);
        }

        public void AuditExportCvd(Pvd pvd) { Audit(AuditEventCodes.EXPORT_CVD, pvd.Name, pvd.PvdId.Id); }

        /// <summary>
        /// One event for the task, and one for each CVD the task holds.
        /// </summary>
        public void AuditApplyLayerDownloadTask(TaskId taskId, bool completed, AuditEventCodes applyTaskCode, AuditEventCodes cvdActionCode, bool isMigration)
        {
            Audit(applyTaskCode, "Completed only: " + completed, taskId: taskId.Id);
            IList<Pvd> cvds = storage.RunQuery(s => commonStorageOperations.GetAssociatedCvds(s, taskId));
            ForCvds(cvdActionCode, cvds.Select(c => c.PvdId), null, taskId.Id);
        }

        public void AuditApplyMigrationTask(TaskId taskId, bool completed)
        {
            AuditApplyLayerDownloadTask(taskId, completed, completed ? AuditEventCodes.APPLY_MIGRATION_TASK_COMPLETED_ONLY : AuditEventCodes.APPLY_MIGRATION_TASK,
                                        AuditEventCodes.APPLY_MIGRATION_CVD, true);
        }

        public void AuditApplyProvisionTask(TaskId taskId, bool completed)
        {
            AuditApplyLayerDownloadTask(taskId, completed, completed ? AuditEventCodes.APPLY_PROVISONING_TASK_COMPLETED_ONLY : AuditEventCodes.APPLY_PROVISONING_TASK,
                                        AuditEventCodes.APPLY_PROVISONING_CVD, false);
        }

        public void AuditApplyLayerDownloadAssignment(IList<long> ids, bool onlyCompleted, AuditEventCodes operation, bool isMigration)
        {
            ForObjects(operation, ids, "Completed only: " + onlyCompleted + ", assignment: ");
        }

        #endregion

        #region Web access

        public void AuditWebLogin() { Audit(AuditEventCodes.WEB_LOGIN, null); }
        public void AuditWebAdminLogin() { Audit(AuditEventCodes.WEB_ADMIN_LOGIN, null); }
        public void AuditWebDownloadFile(Pvd cvd, string path) { Audit(AuditEventCodes.WEB_DOWNLOAD_FILE, path, cvd.PvdId.Id); }
        public void AuditWebAdminDownloadFile(Pvd cvd, string path) { Audit(AuditEventCodes.WEB_ADMIN_DOWNLOAD_FILE, path, cvd.PvdId.Id); }
        public void AuditWebDownloadFiles(Pvd cvd, string[] path) { Audit(AuditEventCodes.WEB_DOWNLOAD_FILE, Join(path), cvd.PvdId.Id); }
        public void AuditWebAdminDownloadFiles(Pvd cvd, string[] path) { Audit(AuditEventCodes.WEB_ADMIN_DOWNLOAD_FILE, Join(path), cvd.PvdId.Id); }
        public void AuditWebAdminAccessCvd(Pvd cvd) { Audit(AuditEventCodes.WEB_ADMIN_ACCESS_CVD, cvd.Name, cvd.PvdId.Id); }
        public void AuditAllowWebAccess(IList<PvdId> pvdIds, bool isAllowed) { ForCvds(isAllowed ? AuditEventCodes.ALLOW_WEB_ACCESS : AuditEventCodes.BLOCK_WEB_ACCESS, pvdIds, null); }

        #endregion

        #region Tasks, events and security

        public void AuditRemoveTask(TaskId taskId) { Audit(AuditEventCodes.REMOVE_TASK, null, taskId: taskId.Id); }
        public void AuditCancelTasks(IList<TaskId> taskIds) { ForEach(AuditEventCodes.CANCEL_TASK, taskIds, x => null, (x, e) => e.TaskId = x.Id); }
        public void AuditPauseTasks(IList<TaskId> taskIds) { ForEach(AuditEventCodes.PAUSE_TASK, taskIds, x => null, (x, e) => e.TaskId = x.Id); }
        public void AuditResumeTasks(IList<TaskId> taskIds) { ForEach(AuditEventCodes.RESUME_TASK, taskIds, x => null, (x, e) => e.TaskId = x.Id); }
        public void AuditDeleteEvents(IList<EventId> ids) { Audit(AuditEventCodes.DELETE_EVENTS, "Events: " + Join(ids)); }
        public void AuditDeleteEvents(FilterExpression filterExpression) { Audit(AuditEventCodes.DELETE_ALL_EVENTS, "Filter: " + filterExpression); }
        public void AuditRemoveRole(RoleId roleId) { Audit(AuditEventCodes.REMOVE_ROLE, "Role: " + roleId); }
        public void AuditAddRole(String roleName) { Audit(AuditEventCodes.ADD_ROLE, "Role: " + roleName); }
        public void AuditUpdateRoleInfo(RoleId roleId, String newName) { Audit(AuditEventCodes.UPDATE_ROLE_INFO, "Role: " + roleId + ", name: " + newName); }
        public void AuditSetRolePermissions(RoleId roleId) { Audit(AuditEventCodes.UPDATE_ROLE_PERMISSIONS, "Role: " + roleId); }
        public void AuditUpdateLicense() { Audit(AuditEventCodes.UPDATE_LICENSE, null); }

        #endregion

        #region Servers, volumes and settings

        public void AuditServerTool(String serverToolName, String[] serverToolParams) { Audit(AuditEventCodes.SERVER_TOOL, serverToolName + " " + string.Join(" ", serverToolParams ?? new string[0])); }
        public void AuditUpdateLogParameters() { Audit(AuditEventCodes.UPDATE_LOG_PARAMS_FROM_CONFIGURATION, null); }

        public void AuditSetSSLParameters(int serverId, bool useSslTransport, int serverBindPort, string findCertificateBySubjectName, string findCertificateByIssuerName)
        {
            Audit(AuditEventCodes.UPDATE_SSL_CONFIGURATION, "Server: " + serverId + ", SSL: " + useSslTransport + ", port: " + serverBindPort +
                                                           ", subject: " + findCertificateBySubjectName + ", issuer: " + findCertificateByIssuerName);
        }

        public void AuditRegisterServer(Guid serverGuid) { Audit(AuditEventCodes.REGISTER_SERVER, "Server: " + serverGuid); }
        public void AuditUnregisterServer(Guid serverGuid) { Audit(AuditEventCodes.UNREGISTER_SERVER, "Server: " + serverGuid); }
        public void AuditSetMaxConnections(int serverId, int connections) { Audit(AuditEventCodes.SET_MAX_CONNECTIONS, "Server: " + serverId + ", connections: " + connections); }
        public void AuditStartStopServers(IList<int> id, bool start) { ForObjects(start ? AuditEventCodes.START_SERVER : AuditEventCodes.STOP_SERVER, id, "Server: "); }
        public void AuditRemoveServers(IList<int> serverIds) { ForObjects(AuditEventCodes.UNREGISTER_SERVER, serverIds, "Server: "); }
        public void AuditMoveSis2Data(int serverId, string newPath) { Audit(AuditEventCodes.MOVE_SIS2_DATA, "Server: " + serverId + ", path: " + newPath); }
        public void AuditAddVolume(string name, string path) { Audit(AuditEventCodes.ADD_VOLUME, "Volume: " + name + ", path: " + path); }
        public void AuditUpdateVolumeInfo(int id, String newName, String newPath) { Audit(AuditEventCodes.EDIT_VOLUME, "Volume: " + id + ", name: " + newName + ", path: " + newPath); }
        public void AuditMountVolumes(IList<int> volumeIds) { ForObjects(AuditEventCodes.MOUNT_VOLUME, volumeIds, "Volume: "); }
        public void AuditUnmountVolumes(IList<int> volumeIds) { ForObjects(AuditEventCodes.UNMOUNT_VOLUME, volumeIds, "Volume: "); }
        public void AuditChangeVolumeUserState(IList<int> volumeIds, VolumeUserState newState) { ForObjects(AuditEventCodes.CHANGE_VOLUME_STATUS, volumeIds, "State: " + newState + ", volume: "); }
        public void AuditForceRemoveVolume(int volumeId, TaskInfo taskInfo) { Audit(AuditEventCodes.FORCE_REMOVE_VOLUME, "Volume: " + volumeId, taskId: TaskOf(taskInfo)); }

        public void AuditRemoveVolumes(IList<int> ids, IList<TaskInfo> taskInfos)
        {
            var tasks = taskInfos ?? new List<TaskInfo>();
            ForEach(AuditEventCodes.REMOVE_VOLUME, ids, x => "Volume: " + x, (x, e) =>
                {
                    int index = ids.IndexOf(x);
                    e.TaskId = index < tasks.Count ? TaskOf(tasks[index]) : null;
                });
        }

        public void AuditImportVolume(string name, string path) { Audit(AuditEventCodes.IMPORT_VOLUME, "Volume: " + name + ", path: " + path); }
        public void AuditExportVolume(int volumeId) { Audit(AuditEventCodes.EXPORT_VOLUME, "Volume: " + volumeId); }
        public void AuditMoveServiceFiles(int volumeId, TaskInfo taskInfo) { Audit(AuditEventCodes.MOVE_SERVICE_FILES, "Volume: " + volumeId, taskId: TaskOf(taskInfo)); }

        public void AuditSetConfigParams(Dictionary<string, string> configParams)
        {
            Audit(AuditEventCodes.UPDATE_CONFIG_PARAM, configParams == null ? null : Join(configParams.Select(p => p.Key + "=" + p.Value)));
        }

        public void AuditAddEdgeServer(GatewayServerNode node) { Audit(AuditEventCodes.ADD_EDGE_SERVER, "Server: " + node.Server); }
        public void AuditRemoveEdgeServers(IList<int> nodeIDs) { ForObjects(AuditEventCodes.REMOVE_EDGE_SERVER, nodeIDs, "Server: "); }
        public void AuditModifyEdgeServerConfiguration(GatewayServerNode node) { Audit(AuditEventCodes.MODIFY_EDGE_SERVER, "Server: " + node.Server); }
        public void AuditUpdateSubnetLimits(IList<SubnetBandwidthLimitInfo> subnetLimits) { Audit(AuditEventCodes.UPDATE_BANDWIDTH_LIMITS, "Limits: " + (subnetLimits == null ? 0 : subnetLimits.Count)); }
        public void AuditSetEmailSettingInfo(EmailSettingInfo info) { Audit(AuditEventCodes.SET_EMAIL_SETTING, "Enabled: " + info.EmailSettingEnabled + ", host: " + info.SmtpHost + ":" + info.SmtpPort); }
        public void AuditSetReportServerInfo(ReportServerInfo info) { Audit(AuditEventCodes.SET_REPORT_SERVER, "Server: " + info.ServerUrl); }
        public void AuditUsmtStartImport() { Audit(AuditEventCodes.IMPORT_USMT, null); }

        public void AuditCreateServerSysReport(int serverId, SysreportCollectionInfo sysreportCollectionInfo, TaskInfo taskInfo)
        {
            Audit(AuditEventCodes.COLLECT_SYS_REPORT, "Server: " + serverId, taskId: TaskOf(taskInfo));
        }

        public void AuditCreateManagementSysReport(SysreportCollectionInfo sysreportCollectionInfo, TaskInfo taskInfo)
        {
            Audit(AuditEventCodes.COLLECT_SYS_REPORT, "Management server", taskId: TaskOf(taskInfo));
        }

        #endregion

        #region Reports and drivers

        public void AuditReportGeneration(ReportType reportType, String name, long? cvdId) { Audit(AuditEventCodes.GENERATE_REPORT, reportType + ": " + name, cvdId); }
        public void AuditReportGeneration(String name) { Audit(AuditEventCodes.GENERATE_REPORT, name); }
        public void AuditImportReport(String name) { Audit(AuditEventCodes.IMPORT_REPORT, name); }
        public void AuditUpdateReport(String name) { Audit(AuditEventCodes.UPDATE_REPORT, name); }
        public void AutditDeleteReports(IList<String> reports) { ForObjects(AuditEventCodes.DELETE_REPORT, reports, string.Empty); }
        public void AuditDeleteReports(IList<ReportId> ids) { ForObjects(AuditEventCodes.DELETE_REPORT, ids, "Report: "); }
        public void AuditUpgradeRdl(IList<String> updatedReports) { Audit(AuditEventCodes.UPGRADE_REPORT_RDL, Join(updatedReports)); }

        public void AuditImportDrivers(String path, FolderId folderId, bool structure, TaskInfo taskInfo)
        {
            Audit(AuditEventCodes.IMPORT_DRIVERS, "Path: " + path + ", folder: " + folderId + ", keep structure: " + structure, taskId: TaskOf(taskInfo));
        }

        public void AuditAddFolder(string name) { Audit(AuditEventCodes.ADD_FOLDER, "Folder: " + name); }
        public void AuditRemoveFolder(FolderId id) { Audit(AuditEventCodes.REMOVE_FOLDER, "Folder: " + id); }
        public void AuditRenameFolder(FolderId id, string name) { Audit(AuditEventCodes.RENAME_FOLDER, "Folder: " + id + ", name: " + name); }
        public void AuditAddDriversToFolder(FolderId id) { Audit(AuditEventCodes.ADD_TO_FOLDER, "Folder: " + id); }
        public void AuditRemoveDriversFromFolder(FolderId id) { Audit(AuditEventCodes.REMOVE_FROM_FOLDER, "Folder: " + id); }
        public void AuditDeleteDrivers(IList<DriverId> ids) { ForObjects(AuditEventCodes.DELETE_DRIVER, ids, "Driver: "); }
        public void AuditSetDriverEnabled(IList<DriverId> driverIds, bool enabled) { ForObjects(enabled ? AuditEventCodes.ENABLE_DRIVER : AuditEventCodes.DISABLE_DRIVER, driverIds, "Driver: "); }
        public void AuditAddProfile(string name) { Audit(AuditEventCodes.ADD_PROFILE, "Profile: " + name); }
        public void AuditUpdateProfileInfo(ProfileId profileId, String newName) { Audit(AuditEventCodes.UPDATE_PROFILE_INFO, "Profile: " + profileId + ", name: " + newName); }
        public void AuditUpdateProfileFolders(ProfileId profileId) { Audit(AuditEventCodes.UPDATE_PROFILE_FOLDERS, "Profile: " + profileId); }
        public void AuditUpdateProfileFilter(ProfileId profileId) { Audit(AuditEventCodes.UPDATE_PROFILE_FILTER, "Profile: " + profileId); }
        public void AuditRemoveProfiles(IList<ProfileId> profileIds) { ForObjects(AuditEventCodes.REMOVE_PROFILE, profileIds, "Profile: "); }
        public void AuditRemoveProfile(string profileName) { Audit(AuditEventCodes.REMOVE_PROFILE, "Profile: " + profileName); }

        #endregion
    }
}
