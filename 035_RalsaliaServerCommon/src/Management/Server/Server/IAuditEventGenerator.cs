/*
 * Declares the contract for recording administrative actions as audit events. Callers invoke one
 * method per operation and pass the identifiers, names, flags and TaskInfo values that describe
 * what was done. Every member returns void, so an audit call hands nothing back to the caller's
 * operation. A few members take an AuditEventCodes value, which lets the caller choose the event
 * code. Several operations are overloaded by argument shape, so the compile-time argument types
 * decide which overload runs.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Entities;

namespace Ralsalia.Server.Common.Management.Server.Server
{
    public interface IAuditEventGenerator
    {
        void AuditAddCollection(string name);
        /// <summary>
        /// Adding members to a collection and removing them both take the collection and a list of
        /// PvdId values, so one call covers a whole batch.
        /// </summary>
        void AuditAddCvdsToCollection(CollectionId collectionId, IList<PvdId> pvdIds);
        void AuditRemoveCvdsFromCollection(CollectionId collectionId, IList<PvdId> pvds);
        /// <summary>
        /// Describes one PvdId moving between collections through two separate lists; a move from
        /// collection A to collection B passes A in the removed-from list and B in the added-to
        /// list.
        /// </summary>
        void AuditChangeCvdCollections(PvdId pvdId, IList<CollectionId> collectionsRemovedFrom, IList<CollectionId> collectionsAddedTo);

        void AuditAddGroup(String name, RoleId roleId);

        void AuditAddPolicy(string name);
        void AuditUpgradePolicy(PolicyIdentifier policyIdentifier);
        void AuditUpdatePolicy(PolicyIdentifier identifier);
        void AuditUpdatePolicyInfo(PolicyIdentifier identifier, String newName);

        void AuditAddBiRules(string name);
        void AuditSetAsDefaultBiRules(BIRulesId biRulesId);
        void AuditUpdateBiRulesInfo(BIRulesId biRulesId, String newName);

        void AuditRemoveCollection(CollectionId collectionId);
        void AuditUpdateCollectionInfo(CollectionId id, string newName);
        void AuditAssignPolicyToCollection(CollectionId collectionId, PolicyIdentifier identifier);

        /// <summary>
        /// baseImageId is a nullable int, so a capture with no base image id is passed as null.
        /// </summary>
        void AuditCaptureLayer(string name, PvdId pvdId, int? baseImageId, ImageVersion version, LayerType layerType, TaskInfo taskInfo);
        void AuditRemoveBaseImageVersion(IList<ImageIdentifier> imageIdentifiers);

        void AuditRejectContainers(IList<ContainerId> containerIds);
        void AuditForceUpload(ContainerId containerId);
        void AuditAssignPolicy(PolicyIdentifier policyIdentifier, IList<PvdId> pvd);

        void AuditRemoveGroups(IList<GroupId> groupIds);
        void AuditRemovePolicies(IList<PolicyIdentifier> policyIdentifiers);
        void AuditRemoveBiRules(IList<BIRulesId> biRulesIds);

        /// <summary>
        /// The PvdId list and the TaskInfo list are separate parameters, and nothing in the
        /// signature ties their lengths or order together.
        /// </summary>
        void AuditRemoveCvds(IList<PvdId> pvdIds, IList<TaskInfo> taskInfos);
        void AuditRemoveTask(TaskId taskId);

        void AuditServerTool(String serverToolName, String[] serverToolParams);
        void AuditAddDesktopInstaller();
        void AuditAddCommonFilesList();
        void AuditRemoveStaticMinimalSet();

        /// <summary>
        /// AuditDeleteEvents has two overloads: one takes explicit EventId values and the other
        /// takes a FilterExpression, so a deletion by query can be audited from the filter itself.
        /// </summary>
        void AuditDeleteEvents(IList<EventId> ids);
        void AuditDeleteEvents(FilterExpression filterExpression);

        void AuditUpdateLogParameters();
        /// <summary>
        /// Takes the transport settings being applied to one server: the SSL flag, the bind port,
        /// and the subject and issuer strings used to find the certificate.
        /// </summary>
        void AuditSetSSLParameters(int serverId, bool useSslTransport, int serverBindPort, string findCertificateBySubjectName, string findCertificateByIssuerName);

        void AuditUpdateLicense();

        void AuditCancelBiDownload(IList<PvdId> pvdIdList);

        void AuditTestBiRulesDraft(BIRulesId biRulesId, PvdId pvdId, ImageIdentifier biIdentifier, IList<ImageIdentifier> layers);

        void AuditUpdateBaseImageInfo(ImageIdentifier imageIdentifier, String name);

        void AuditRemoveRole(RoleId roleId);
        void AuditAddRole(String roleName);
        void AuditUpdateRoleInfo(RoleId roleId, String newName);

        void AuditSetRolePermissions(RoleId roleId);

        /// <summary>
        /// The systemOnly and allowDecrypted flags also appear on AuditConfirmRestore, and
        /// allowDecrypted also appears on AuditAssignContainerToAnExistingCvd. Here they are passed
        /// together with the DomainInfo and TaskInfo.
        /// </summary>
        void AuditRevertCvd(PvdId cvdId, ExtendedArchiveInfo archive, DomainInfo domainInfo, bool systemOnly, bool allowDecrypted, TaskInfo taskInfo);

        /// <summary>
        /// AuditEnforceBi works on PvdId values and AuditEnforceAllLayers works on CollectionId
        /// values, and each takes one extra bool flag.
        /// </summary>
        void AuditEnforceBi(IList<PvdId> pvdIds, bool mcleanup);
        void AuditEnforceAllLayers(IList<CollectionId> collectionIds, bool mCleanup);
        void AuditAddStaticMinimalSet();
        void AuditSetFactoryPolicy();
        /// <summary>
        /// Takes two separate device lists, one of CvdDevicePair values and one of plain
        /// ContainerId values, plus a caller-chosen AuditEventCodes value, so the same method can
        /// record more than one kind of assignment event.
        /// </summary>
        void AuditAssignContainers(AuditEventCodes eventCode, IList<CvdDevicePair> cvdDevicePairsWhichPassedValidations, IList<ContainerId> allDeviceIds, PolicyIdentifier policyId,
                                    ImageIdentifier baseId, IList<ImageIdentifier> layerIds, String activationUser);
        /// <summary>
        /// The PvdId, ImageIdentifier and added and removed layer lists have the same shape as the
        /// longer IElementNameUtil.ModifiedLayerDetails overload.
        /// </summary>
        void AuditAssignContainerToAnExistingCvd(ContainerId deviceId, PvdId pvdId, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayerIds, IList<ImageIdentifier> removedLayerIds,
                                                  DomainInfo info, bool uOnly, bool allowDecrypted, TaskInfo taskInfo);

        void AuditConfirmRestore(ContainerId containerId, bool systemOnly, bool allowDecrypted);
        void AuditRemoveContainers(IList<ContainerId> containerIds);
        void AuditAllowNetworkOperations(IList<ContainerId> containerIds, bool allow);
        void AuditAllowCollectionNetworkOperations(IList<CollectionId> collectionId, bool allow);
        void AuditAssignBi(ImageIdentifier biIdentifier, IList<PvdId> ids, bool downloadOnly);
        void AuditUpdateLayers(IList<ImageIdentifier> addedLayerIds, IList<ImageIdentifier> removedLayerIds, IList<PvdId> ids, bool downloadOnly);
        /// <summary>
        /// Migration targets arrive as a dictionary keyed by PvdId, so each PvdId can appear at
        /// most once, paired with its DomainInfo.
        /// </summary>
        void AuditMigrate(ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers, IDictionary<PvdId, DomainInfo> migrationPairs, bool downloadOnly);

        /// <summary>
        /// There are three AuditDeviceProvisioning overloads: one with a LayerGroupId, one without,
        /// and one that takes a DomainInfo per device in a dictionary keyed by ContainerId instead
        /// of one DomainInfo for all ids.
        /// </summary>
        void AuditDeviceProvisioning(IList<ContainerId> ids, LayerGroupId layerGroupId, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers, DomainInfo info, 
                                        PolicyIdentifier policyIdentifier, bool downloadOnly);
        void AuditDeviceProvisioning(IList<ContainerId> ids, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers, DomainInfo info, PolicyIdentifier policyIdentifier, bool downloadOnly);
        void AuditDeviceProvisioning(ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers, PolicyIdentifier policyIdentifier, IDictionary<ContainerId, DomainInfo> devicePairs, bool downloadOnly);

        void AuditRegisterServer(Guid serverGuid);
        void AuditUnregisterServer(Guid serverGuid);
        void AuditEnableProxy(IList<ContainerId> containerIds, bool proxy);
        void AuditPauseProxy(IList<ContainerId> containerIds, bool pause);
        /// <summary>
        /// These parameters match IElementNameUtil.BranchReflectorConfigurationDetails, which adds
        /// only a Container argument.
        /// </summary>
        void AuditConfigureBranchReflector(ContainerId containerId, int connections, int cacheSizeInGb, string[] subnets, string cacheDrive);
        /// <summary>
        /// serverId and connections match the two-int ServerDetails overload of IElementNameUtil.
        /// </summary>
        void AuditSetMaxConnections(int serverId, int connections);

        void AuditAddVolume(string name, string path);
        void AuditUpdateVolumeInfo(int id, String newName, String newPath);
        void AuditMountVolumes(IList<int> volumeIds);
        void AuditChangeVolumeUserState(IList<int> volumeIds, VolumeUserState newState);
        void AuditForceRemoveVolume(int volumeId, TaskInfo taskInfo);
        void AuditUnmountVolumes(IList<int> volumeIds);
        /// <summary>
        /// One bool applies to every id in the list, so starting some servers and stopping others
        /// takes two calls.
        /// </summary>
        void AuditStartStopServers(IList<int> id, bool start);
        void AuditRemoveServers(IList<int> serverIds);
        void AuditMoveSis2Data(int serverId, string newPath);
        void AuditRemoveVolumes(IList<int> ids, IList<TaskInfo> taskInfos);
        void AuditMoveCvdVolume(IList<PvdId> pvdIds, int volId, TaskInfo taskInfo);
        void AuditArchiveCvd(IList<PvdId> cvdIds, TaskInfo taskInfo);
        void AuditCreateReferenceCvdFromBi(ImageIdentifier baseImageIdentifier, ContainerId containerId, PvdId cvdId, PolicyIdentifier policyIdentifier);

        void AuditRestartContainers(IList<ContainerId> containerIds);
        void AuditRestartCollection(IList<CollectionId> collectionIds);    
        
        /// <summary>
        /// cvdId is a nullable long, so a report with no id passes null; the overload below takes
        /// only a name.
        /// </summary>
        void AuditReportGeneration(ReportType reportType, String name, long? cvdId);
        void AuditReportGeneration(String name);
        void AuditImportReport(String name);
        void AuditUpdateReport(String name);
        /// <summary>
        /// Takes report names as strings, whereas AuditDeleteReports takes ReportId values.
        /// </summary>
        void AutditDeleteReports(IList<String> reports);
        void AuditSetConfigParams(Dictionary<string, string> configParams);
        void AuditDeleteReports(IList<ReportId> ids);

        void AuditImportDrivers(String path, FolderId folderId, bool structure, TaskInfo taskInfo);
        void AuditAddFolder(string name);
        void AuditRemoveFolder(FolderId id);
        void AuditRenameFolder(FolderId id, string name);
        void AuditAddDriversToFolder(FolderId id);
        void AuditRemoveDriversFromFolder(FolderId id);

        void AuditDeleteDrivers(IList<DriverId> ids);

        void AuditAddProfile(string name);
        void AuditUpdateProfileInfo(ProfileId profileId, String newName);
        void AuditUpdateProfileFolders(ProfileId profileId);
        void AuditUpdateProfileFilter(ProfileId profileId);
        void AuditRemoveProfiles(IList<ProfileId> profileIds);
        void AuditRemoveProfile(string profileName);

        void AuditCancelTasks(IList<TaskId> taskIds);
        void AuditPauseTasks(IList<TaskId> taskIds);
        void AuditResumeTasks(IList<TaskId> taskIds);

        void AuditMoveServiceFiles(int volumeId, TaskInfo taskInfo);

        void AuditRemoveAppLayer(IList<PvdId> pvdIds);
        void AuditCancelLayerAssignments(IList<long> assignmentIds);
        void AuditWebLogin();
        void AuditWebAdminLogin();

        /// <summary>
        /// The web download and access methods take a loaded Pvd entity rather than a PvdId, so the
        /// caller must already hold it. The plural forms take a string array of paths.
        /// </summary>
        void AuditWebDownloadFile(Pvd cvd, string path);
        void AuditWebAdminDownloadFile(Pvd cvd, string path);
        void AuditWebDownloadFiles(Pvd cvd, string[] path);
        void AuditWebAdminDownloadFiles(Pvd cvd, string[] path);
        void AuditWebAdminAccessCvd(Pvd cvd);

        void AuditAllowWebAccess(IList<PvdId> pvdIds, bool isAllowed);
        void AuditSetDriverEnabled(IList<DriverId> driverIds, bool enabled);
        void AuditCreateSysReport(IList<ContainerId> containers, SysreportCollectionInfo sysreportCollectionInfo, TaskInfo taskInfo);
        /// <summary>
        /// These two overloads differ only in the list's element type, so a bare null argument is
        /// ambiguous and will not compile; pass a typed list or cast the null.
        /// </summary>
        void AuditSetDriverLibrary(IList<PvdId> pvdIds);
        void AuditSetDriverLibrary(IList<CollectionId> collectionIds);

        /// <summary>
        /// Takes two caller-chosen AuditEventCodes values, while AuditApplyLayerDownloadAssignment
        /// below takes a single code for a list of long assignment ids.
        /// </summary>
        void AuditApplyLayerDownloadTask(TaskId taskId, bool completed, AuditEventCodes applyTaskCode, AuditEventCodes cvdActionCode, bool isMigration);
        void AuditApplyMigrationTask(TaskId taskId, bool completed);

        void AuditSetBiLicenseKeys(ImageIdentifier biIdentifier, IList<LicenseKey> changedKeys);
        void AuditUpdateCvdUser(PvdId cvdId, CvdUserBinding updatedBinding);

        void AuditUsmtStartImport();
        void AuditApplyLayerDownloadAssignment(IList<long> ids, bool onlyCompleted, AuditEventCodes operation, bool isMigration);
        void AuditForceUploadPendingAssignmentDevice(ContainerId deviceId, PvdId cvdId);
        void AuditStartAppLayerCapture(ContainerId containerId, TaskInfo taskInfo);
        void AuditImportVolume(string name, string path);
        void AuditExportVolume(int volumeId);
        /// <summary>
        /// The import uses the same CvdDevicePair list and ContainerId list shape as
        /// AuditAssignContainers, plus a PolicyIdentifier.
        /// </summary>
        void AuditImportCvd(IList<CvdDevicePair> pairs, IList<ContainerId> allDeviceIds, PolicyIdentifier uploadPolicyId);
        void AuditExportCvd(Pvd pvd);
        void AuditImportLayer(BaseImage layer);
        void AuditExportLayer(BaseImage layer);

        void AuditCloneLayers(int targetVolume, IList<ImageIdentifier> layers);

        void AuditAddEdgeServer(GatewayServerNode node);
        /// <summary>
        /// Edge servers are removed by int id but are added and modified with a full
        /// GatewayServerNode.
        /// </summary>
        void AuditRemoveEdgeServers(IList<int> nodeIDs);
        void AuditModifyEdgeServerConfiguration(GatewayServerNode node);
        void AuditUpdateSubnetLimits(IList<SubnetBandwidthLimitInfo> subnetLimits);

        void AuditSetEmailSettingInfo(EmailSettingInfo info);
        void AuditSetReportServerInfo(ReportServerInfo info);

        void AuditUpgradeRdl(IList<String> updatedReports);
        void AuditCreateServerSysReport(int serverId, SysreportCollectionInfo sysreportCollectionInfo, TaskInfo taskInfo);
        void AuditCreateManagementSysReport(SysreportCollectionInfo sysreportCollectionInfo, TaskInfo taskInfo);
        void AuditAppLayerCaptureFromVirtualDisk(String virtualDiskPath);
        void AuditImportLayerGroups(IList<LayerGroupInfo> layerGroups);
        void AuditApplyProvisionTask(TaskId taskId, bool completed);
    }
}
