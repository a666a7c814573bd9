/*
 * Declares the contract the management client codes against, so callers never depend on a concrete
 * implementation. Readable data is reached in two ways: factory methods return an IDomainQuery
 * typed by a record type and its key, and paged fetches return QueryPage or IQueryPage results
 * driven by page properties. Commands mostly take lists of identifiers, so one call can act on
 * many items. Long-running operations return a TaskInfo, and many of them have a matching Validate
 * method that returns compatibility results. The PendingListChange event lets subscribers receive
 * pending-list notifications from the implementation.
 */
using System.Collections.Generic;
using Management.ClientCommon.Domain;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using System;

namespace Management.ClientCommon
{
	public interface IManagementApi
	{
		/// <summary>
		/// Takes no arguments and returns nothing, so any effect it has reaches callers only
		/// through the implementation's state or events.
		/// </summary>
		void NotifyPendingCountChange();

		/// <summary>
		/// Subscribers attach handlers of the DeviceModelEventHandler delegate type; under C# event
		/// rules only the implementing class can raise it.
		/// </summary>
		event DeviceModelEventHandler PendingListChange;

		/// <summary>
		/// Unlike the other container-free query factories, this one takes a ContainerType, so one
		/// factory yields differently filtered queries that share the ContainerId key.
		/// </summary>
		IDomainQuery<ContainerInfo, ContainerId> CreateContainersQuery(ContainerType type);

		IDomainQuery<PolicyInfo, int> CreatePoliciesQuery();

		IDomainQuery<BaseImageInfo, int> CreateBIQuery();

		IDomainQuery<BIRulesDetailsInfo, BIRulesId> CreateBIRulesDetailsQuery();

		IDomainQuery<CollectionInfo, CollectionId> CreateCollectionQuery();
		
		IDomainQuery<EventInfo, EventId> CreateEventQuery();

		/// <summary>
		/// Audit events are keyed by a plain long rather than a dedicated id type like EventId, so
		/// keys from the two event queries cannot be mixed up by type.
		/// </summary>
		IDomainQuery<AuditEventInfo, long> CreateAuditEventQuery();

		IDomainQuery<AlarmInfo, AlarmId> CreateAlarmQuery();

		/// <summary>
		/// This query and the other CVD queries below all use ManagementCvdInfo keyed by PvdId, so
		/// a consumer written against one of them can accept any of the others.
		/// </summary>
		IDomainQuery<ManagementCvdInfo, PvdId> CreateCVDsQuery();

		IDomainQuery<ManagementCvdInfo, PvdId> CreateArchivedCVDsQuery();

		IDomainQuery<ManagementCvdInfo, PvdId> CreateAssigndAndArchivedCVDsQuery();

		IDomainQuery<ManagementCvdInfo, PvdId> CreateReferenceCvdsQuery();

		IDomainQuery<ManagementCvdInfo, PvdId> CreateAllCvdsQuery();

		/// <summary>
		/// Differs from the other CVD queries by taking the CollectionId whose CVDs are queried.
		/// </summary>
		IDomainQuery<ManagementCvdInfo, PvdId> CreateCVDCollectionsQuery(CollectionId collectionId);

		IDomainQuery<ManagementCvdInfo, PvdId> CreateProblematicCvdsQuery();

		/// <summary>
		/// The RoleId argument selects which groups the resulting query covers.
		/// </summary>
		IDomainQuery<GroupInfo, GroupId> CreateGroupsQuery(RoleId id);

		IDomainQuery<TaskInfo, TaskId> CreateTasksQuery();

		IDomainQuery<ServerNode, long> CreateServersQuery();

		IDomainQuery<GatewayServerNode, long> CreateGatewayServersQuery();

		IDomainQuery<VolumeWithCvdCount, int> CreateVolumesQuery();

		IDomainQuery<TransactionInfo, TransactionId> CreateTransactionQuery();

		IDomainQuery<DriverInfo, DriverId> CreateDriversQuery();

		/// <summary>
		/// The folder-scoped twin of CreateDriversQuery, with the same record and key types.
		/// </summary>
		IDomainQuery<DriverInfo, DriverId> CreateFolderDriversQuery(FolderId folderId);

		IDomainQuery<ProfileInfo, ProfileId> CreateProfilesQuery();

		TaskInfo TestBIRulesDraft(BIRulesId biRulesId, PvdId pvdId, ImageIdentifier baseImageIdentifier);

		void RejectContainers(IList<ContainerId> containerIds);

		DashBoardInfo DashboardStats();

		void RemoveContainers(IList<ContainerId> containerIds);

		/// <summary>
		/// Layer changes arrive as two separate lists, added and removed, instead of one desired
		/// set; the reference variant below has the same parameter list.
		/// </summary>
		TaskInfo AssignContainerToAnExistingCvd(ContainerId containerId, PvdId pvdId, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayers, IList<ImageIdentifier> removedLayers, DomainInfo domainInfo, bool uOnly, bool allowDecrypted);

		TaskInfo AssignContainerToAnExistingReferenceCvd(ContainerId containerId, PvdId pvdId, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayers, IList<ImageIdentifier> removedLayers, DomainInfo domainInfo, bool uOnly, bool allowDecrypted);

		void ConfirmRestore(ContainerInfo containerId, bool systemOnly, bool allowDecrypted);

		ContainerInfo ForceUpload(ContainerInfo containerInfo);

		IList<RoleInfo> ListRolesWithPermissions();

		IList<CollectionInfo> ListAllCollections();

		IList<FolderInfo> ListAllFolders();

		/// <summary>
		/// Returns only PvdId keys for one page; to get full records, pass the ids to GetCVDs,
		/// which takes an IList&lt;PvdId&gt; and returns ManagementCvdInfo.
		/// </summary>
		QueryPage<PvdId> NextCollectionCvdIds(CollectionId collectionId, PageProperties pageProperties);

		QueryPage<PvdId> NextBIPreviousVersionCvdIds(ImageIdentifier baseImageIdentifier, PageProperties pageProperties);

		QueryPage<PvdId> NextBIPreviousVersionReferenceCvdIds(ImageIdentifier baseImageIdentifier, PageProperties pageProperties);

		IList<CollectionInfo> ListCVDStaticCollections(PvdId id);

		/// <summary>
		/// Two removal forms exist: this one takes full ManagementCvdInfo records, the next takes
		/// bare PvdId keys.
		/// </summary>
		void RemovePvdsInfos(IList<ManagementCvdInfo> ids);

		void RemovePvds(IList<PvdId> ids);

		void RemoveBaseImageVersions(IList<BaseImageInfo> bis);

		/// <summary>
		/// Takes a numeric base image id plus an upper version bound rather than a full
		/// ImageIdentifier.
		/// </summary>
		IList<BaseImageInfo> GetBIVersions(int biId, ImageVersion maxVersion);

		void RemovePolicies(IList<PolicyInfo> policies);

		/// <summary>
		/// Overloaded with the next member by list element type, and each form returns a list of
		/// its own element type. Under C# overload rules a bare null argument matches both and does
		/// not compile, so callers must pass a typed list.
		/// </summary>
		IList<CollectionInfo> RemoveCollections(IList<CollectionInfo> collections);

		IList<CollectionId> RemoveCollections(IList<CollectionId> collections);

		IList<ManagementCvdInfo> GetCVDs(IList<PvdId> pvdIds);

		/// <summary>
		/// Reports the outcome as a bool instead of returning the removed ids as RemoveCollections
		/// does.
		/// </summary>
		bool RemoveGroups(IList<GroupId> ids);

		GroupId AddGroup(string name, RoleId roleId);

		/// <summary>
		/// Policy data is split: the name and description go through UpdatePolicyInfo, while the
		/// DesktopPolicy content goes through UpdatePolicy, both addressed by the returned
		/// PolicyIdentifier.
		/// </summary>
		PolicyIdentifier AddPolicy(DesktopPolicy desktopPolicy, string name, string description);

		void UpdatePolicyInfo(PolicyIdentifier policyIdentifier, string name, string description);

		void UpdatePolicy(PolicyIdentifier policyIdentifier, DesktopPolicy desktopPolicy);

		void UpdateBaseImageInfo(ImageIdentifier imageIdentifier, string name, string description);

		PolicyInfo GetPolicyInfo(PolicyIdentifier policyIdentifier);

		DesktopPolicy GetPolicyContent(PolicyIdentifier policyIdentifier);

		/// <summary>
		/// The two bool flags widen the returned history; the reference variant below takes the
		/// same flags.
		/// </summary>
		IList<CvdHistoryEventInfo> GetPvdHistory(PvdId pvdId, bool includeSteadyStateTransactions, bool includeDebugEvents);

		IList<CvdHistoryEventInfo> GetReferencePvdHistory(PvdId pvdId, bool includeSteadyStateTransactions, bool includeDebugEvents);

		IList<BaseImageInfo> ListHighestVersionBaseImagesForBIID(ContainerId deviceId);

		void AckEvents(IList<EventId> ids, bool ack);

		/// <summary>
		/// This and the following batch operations take both the ids to act on and a separate
		/// blockedIds list, passed through as given.
		/// </summary>
		TaskInfo AssignBaseImage(IList<PvdId> ids, IList<PvdId> blockedIds, ImageIdentifier biIdentifier);

		TaskInfo AssignBaseImageToReference(IList<PvdId> ids, IList<PvdId> blockedIds, ImageIdentifier identifier);

		TaskInfo UpdateAppLayers(IList<PvdId> ids, IList<PvdId> blockedIds, IList<ImageIdentifier> addedLayers, IList<ImageIdentifier> removedLayers);

		TaskInfo ModifyLayersToReference(IList<PvdId> ids, IList<PvdId> blockedIds, IList<ImageIdentifier> addedLayers, IList<ImageIdentifier> removedLayers);

		TaskInfo Migrate(IList<PvdId> ids, IList<PvdId> blockedIds, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers, DomainInfo domainInfo, bool downloadOnly);

		/// <summary>
		/// This overload and the next both end with an optional downloadOnly defaulting to false.
		/// When called through this interface, C# takes the default from this declaration. Calls
		/// that omit the flag are told apart only by whether an appLayerIdentifiers list sits after
		/// biIdentifier.
		/// </summary>
		TaskInfo DeviceProvisioning(IList<ContainerId> ids, IList<ContainerId> blocked, ImageIdentifier biIdentifier, PolicyIdentifier policyIdentifier, DomainInfo domainInfo, int volumeId, bool downloadOnly = false);

		TaskInfo DeviceProvisioning(IList<ContainerId> ids, IList<ContainerId> blocked, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers, PolicyIdentifier policyIdentifier, DomainInfo domainInfo, int volumeId, bool downloadOnly = false);

		IList<TaskId> RemoveTasks(IList<TaskId> ids);

		/// <summary>
		/// Migration tasks are addressed by TaskId, while the assignment variant below uses raw
		/// long ids.
		/// </summary>
		void ApplyMigrationTasks(IList<TaskId> ids, bool onlyCompleted);

		void ApplyMigrationAssignments(IList<long> ids, bool onlyCompleted);

		/// <summary>
		/// The FilterExpression is stored with the collection here and can be replaced later
		/// through UpdateCollectionInfo.
		/// </summary>
		CollectionId AddCollection(string name, string description, FilterExpression expression);

		void UpdateCollectionInfo(CollectionId id, string name, string description, FilterExpression expression);

		void AddCVDsToCollection(CollectionId collectionId, IList<PvdId> pvds);

		void RemoveCVDsFromCollection(CollectionId collectionId, IList<PvdId> pvds);

		bool AssignCollectionPolicy(CollectionId collectionId, PolicyIdentifier policyIdentifier);

		/// <summary>
		/// Capture is split across calls: this validation, StartCaptureAppLayer, which returns a
		/// TaskInfo for a container, then FinishCaptureAppLayer, which is addressed by PvdId.
		/// </summary>
		AssignmentCompatibilityValidationResult ValidateStartAppLayerCapture(ContainerId containerId);

		TaskInfo StartCaptureAppLayer(ContainerId containerId, PolicyIdentifier policyId, int volumeId);

		/// <summary>
		/// biId is int?, so null is a legal value at the type level. The version, name, description
		/// and license keys describe the captured layer.
		/// </summary>
		void FinishCaptureAppLayer(PvdId pvdId, int? biId, ImageVersion version, string name, string description, IList<LicenseKey> licenseKeys);

		TaskInfo CaptureBaseLayer(PvdId pvdId, int? biId, ImageVersion version, string name, string description, IList<LicenseKey> licenseKeys);

		void AssignPolicy(IList<PvdId> ids, PolicyIdentifier policyIdentifier);

		void AssignPolicyToReference(IList<PvdId> ids, PolicyIdentifier policyIdentifier);

		/// <summary>
		/// Overloaded at AllowNetworkOperations(IList&lt;CollectionId&gt;, bool) further down, so
		/// the list element type decides whether containers or collections are targeted.
		/// </summary>
		void AllowNetworkOperations(IList<ContainerId> containerId, bool allow);

		/// <summary>
		/// Has a collection-based overload further down with the same markUploadNow flag.
		/// </summary>
		void WakeupContainer(IList<ContainerId> containerIds, bool markUploadNow);

		void RebuildLocalCache(IList<ContainerId> containerIds);

		void RestartContainer(IList<ContainerId> containerIds);

		void RestartCollection(IList<CollectionId> collectionIds);

		void DeleteEvents(IList<EventId> ids);

		void DeleteEventsByFilter(FilterExpression filters);

		string GetEventException(EventId id);

		MiniServerStatus GetServerStatus();

		WorkTasks GetRunningCvdTask(PvdId pvdId);

		IList<ManagementCvdInfo> GetAssociatedCvds(TaskId taskId);

		void UpgradePolicy(PolicyIdentifier policyIdentifier, bool includeReference);

		IList<PolicyInfo> GetPolicyVersions(int policyId, ImageVersion maxVersion);

		ImageVersion GetLatestPolicyVersion(int policyId);

		/// <summary>
		/// Unlike the other paged members, this one takes sorting, filtering, page index and page
		/// size as separate arguments instead of a page-properties object.
		/// </summary>
		IList<SubTransactionInfo> NextSubTransactions(TransactionId aggregated, SortDescription sortDescription, FilterExpression filters, int pageIndex, int pageSize);

		void DeleteAllAcknowledgedEvents();

		/// <summary>
		/// Returns the IQueryPage interface with full records, whereas the CVD id pages above
		/// return the concrete QueryPage of keys only.
		/// </summary>
		IQueryPage<AssignmentInfo> NextAssignments(ConsolePageProperties pageProperties);

		IQueryPage<BaseImageInfo> NextBIs(PageProperties pageProperties);

		ContainerCharacteristics GetContainerCharacteristics(ContainerId containerId);

		AgentInformation GetContainerAgentInfo(ContainerId containerId);

		ContainerInfo GetContainerInfo(ContainerId containerId);

		PermissionsListInfo GetPermissions();

		TaskInfo EnforceAllLayers(IList<PvdId> okList, IList<PvdId> blocked, bool mCleanup);

		RoleId AddRole(string name, string description);

		bool SetRolePermissions(RoleId roleId, PermissionsListInfo permissions);

		bool RemoveRole(RoleId roleId);

		void UpdateRoleInfo(RoleId roleId, string name, string description);

		/// <summary>
		/// Version here is System.Version, brought in by the using System directive.
		/// </summary>
		Version GetServerVersion();

		MachineInventory GetCVDMachineInventory(PvdId pvdId);

		MachineInventory GetBIMachineInventory(ImageIdentifier imageIdentifier);

		/// <summary>
		/// These report members return raw byte arrays, and the interface fixes no encoding, so
		/// callers must know the format from the implementation.
		/// </summary>
		byte[] CVDProgramFileInventoryReport(IList<PvdId> cvdIds, IList<CollectionId> collectionIds);

		/// <summary>
		/// The enforce and mCleanup flags are carried alongside the layer lists into the
		/// comparison.
		/// </summary>
		byte[] ProgramFileCVDDiff(ImageIdentifier biId, IList<ImageIdentifier> addedAppLayers, IList<ImageIdentifier> removedAppLayers, IList<PvdId> cvdIds, IList<CollectionId> collectionIds, bool enforce, bool mCleanup);

		byte[] ProgramFileDeviceDiff(ImageIdentifier biId, IList<ImageIdentifier> addedAppLayers, IList<ImageIdentifier> removedAppLayers, IList<ContainerId> deviceIds);

		byte[] ProgramFileBIDiff(ImageIdentifier biId, IList<ImageIdentifier> biIds);

		IList<ExtendedArchiveInfo> GetCVDArchives(PvdId pvdId);

		/// <summary>
		/// The ExtendedArchiveInfo comes from GetCVDArchives for the same PvdId, and ValidateRevert
		/// takes the same archive and flag inputs.
		/// </summary>
		TaskInfo RevertCvd(PvdId pvdId, ExtendedArchiveInfo archiveInfo, DomainInfo domainInfo, bool systemOnly, bool allowDecrypted);

		DesktopPolicy GetFactoryPolicyContent();

		void SetAsDefaultBIRules(BIRulesId biRulesId);

		AssignmentAndDriveCompatibilityValidationResult ValidateRestore(ContainerId containerId);

		/// <summary>
		/// Returns the combined assignment-and-drive result type, as do the other single-container
		/// validations, while batch validations return lists of
		/// AssignmentCompatibilityValidationResult.
		/// </summary>
		AssignmentAndDriveCompatibilityValidationResult ValidateRevert(ExtendedArchiveInfo archiveInfo, ContainerId containerId, bool systemOnly, DomainInfo domainInfo);
		
		IList<AssignmentCompatibilityValidationResult> ValidateBIAssignment(IList<PvdId> pvds, ImageIdentifier biIdentifier);

		IList<AssignmentCompatibilityValidationResult> ValidateMigration(IList<PvdId> pvds, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers, DomainInfo domainInfo);

		void AddBIRules(BiRules biRules, string name, string description);

		void RemoveBIRules(IList<BIRulesId> biRulesIds);

		BiRules GetBIRulesContent(BIRulesId biRulesId);

		void UpdateBIRulesInfo(BIRulesId biRulesId, string name, string description);

		int CountBaseImagePvds(int baseImageId);

		int CountCollectionElements(CollectionId collectionId);

		IList<BaseImageInfo> GetBIVersionsByName(string name);

		void AssignContainerToNewCvd(IList<ContainerId> containerIds, PolicyIdentifier policyIdentifier, ImageIdentifier biIdentifier, IList<ImageIdentifier> layers, int volumeId);

		/// <summary>
		/// Moves one CVD between collections in a single call using two lists, collections to leave
		/// and collections to join, and reports success as a bool.
		/// </summary>
		bool ChangeCollections(PvdId pvdId, IList<CollectionId> removeFrom, IList<CollectionId> addTo);

		void CancelPendingLayers(IList<ManagementCvdInfo> pvds);

		void AssignContainerToNewReferenceCvd(IList<ContainerId> containerIds, PolicyIdentifier policyIdentifier, ImageIdentifier biIdentifier, IList<ImageIdentifier> layers, int volumeId);

		/// <summary>
		/// Same inputs as EnforceAllLayers, but the blocked list comes last.
		/// </summary>
		TaskInfo EnforceBIToReference(IList<PvdId> okList, bool mCleanup, IList<PvdId> blocked);

		IList<CollectionInfo> GetCollections(IList<CollectionId> collections);

		IDomainQuery<AssignmentInfo, long> CreateAssignmentQuery();
		
		IList<AssignmentCompatibilityValidationResult> ValidateBIAssignmentForDevice(IList<ContainerId> containerIds, ImageIdentifier biIdentifier, IList<ImageIdentifier> layerIdentifiers);

		IList<AssignmentCompatibilityValidationResult> ValidateBIEnforcement(IList<PvdId> pvdIds);

		AssignmentAndDriveCompatibilityValidationResult ValidateRebase(ContainerId containerId, PvdId pvdID, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedAppLayers, IList<ImageIdentifier> removedAppLayers, DomainInfo domainInfo);

		void EnableBranchReflector(IList<ContainerId> containers, bool enabled);

		IList<ContainerInfo> GetPotentialBranchReflectors(ContainerId deviceId);

		void PauseBranchReflector(IList<ContainerId> containers, bool paused);

		void SetMaxConnections(int id, int connections);

		/// <summary>
		/// The connections count, cache size in megabytes and subnet list are set together for a
		/// single container.
		/// </summary>
		void ConfigureBranchReflector(ContainerId id, int connections, int cacheSizeInMb, string[] subnets, string ConfigureBranchReflector);

		void AddVolume(string name, string path, string description);

		void EditVolume(int id, string name, string path, string description);

		void MountVolume(IList<int> volumeIds);

		void SetVolumeUserState(IList<int> ids, VolumeUserState state);
		
		void StartStopServer(IList<int> serverId, bool start);

		void RemoveServers(IList<int> serverIds);

		void RemoveGatewayServers(IList<int> gatewayServerIds);

		void UpdateGatewayStatus(GatewayServerNode node);

		AdData ListAdData();

		IList<AdGroupInfo> ListAdGroups(ContainerId containerId);

		void RemoveVolumes(IList<int> volumeIds);

		IList<ValidationProblem> ValidateForceRemoveVolume(int volumeId);

		void ForceRemoveVolume(int volumeId);
		
		void UnmountVolumes(IList<int> volumeIds);

		void MoveCVDVolume(IList<PvdId> pvdIds, int volume);

		TaskInfo ArchiveReferenceCvd(IList<PvdId> ids);

		TaskInfo ArchiveCvd(IList<PvdId> ids);

		/// <summary>
		/// Configuration is exchanged as string key/value pairs. The setter returns a list of
		/// ValidationProblem rather than throwing on bad values as part of its contract.
		/// </summary>
		Dictionary<string, string> GetConfigParams();

		IList<ValidationProblem> SetConfigParams(Dictionary<string, string> configParams);

		LicenseInfo GetLicenseInfo();

		TaskInfo CreateReferenceCVDFromBI(ImageIdentifier baseImageIdentifier, ContainerId containerId, PolicyIdentifier policyIdentifier);

		AssignmentAndDriveCompatibilityValidationResult ValidateCreateReferenceCvdFromBI(ContainerId containerId, ImageIdentifier baseImageIdentifier);

		/// <summary>
		/// Collection-based overload of AllowNetworkOperations above, chosen when the list holds
		/// CollectionId values.
		/// </summary>
		void AllowNetworkOperations(IList<CollectionId> collections, bool allow);

		void WakeupContainer( IList<CollectionId> collections, bool markUploadNow );

		IDomainQuery<ReportInfo, ReportId> CreateReportsQuery();

		byte[] GetReportContent(ReportId reportId, ReportFormat reportFormat);

		/// <summary>
		/// The report generators return a ReportId. The content is then fetched through
		/// GetReportContent with a chosen ReportFormat and removed through DeleteReports.
		/// </summary>
		ReportId GenerateServerStorageReport(string reportName, IList<int> volumeIds);

		ReportId GenerateProgramFileCvdDiff(string reportName, ImageIdentifier biId, IList<ImageIdentifier> addedLayerIdentifier, IList<ImageIdentifier> removedLayerIdentifier, IList<PvdId> cvdIds, IList<CollectionId> collectionIds);

		ReportId GenerateModuleReport(string reportName, ImageIdentifier biId, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers, IList<PvdId> cvdIds, IList<CollectionId> collectionIds);

		ReportId GenerateDeviceHardwareReport(string reportName, IList<PvdId> cvdIds, IList<CollectionId> collectionIds);

		/// <summary>
		/// Takes a single CVD and an integrity mode, unlike the other generators, which take lists
		/// of CVDs and collections.
		/// </summary>
		ReportId GenerateCvdIntegrityReport(string reportName, PvdId cvdId, CvdIntegrityMode integrityMode);

		void DeleteReports(IList<ReportId> reportsId);

		IList<ContainerInfo> GetContainers(IList<ContainerId> containerIds);

		void UpdateCvdComment(PvdId cvdId, string comment);

		/// <summary>
		/// Returns a TaskInfo, so the import is tracked like the other long-running operations.
		/// keepStructure is passed with the target folder.
		/// </summary>
		TaskInfo ImportDrivers(string path, FolderId folderId, bool keepStructure);

		FolderId AddFolder(string name, FolderId parent);
		
		void RenameFolder(FolderId id, string name);

		bool RemoveFolder(FolderId id);

		void AddDriversToFolder(FolderId id, IList<DriverId> drivers);

		void RemoveDriversFromFolder(FolderId id, IList<DriverId> drivers);

		void DeleteDrivers(IList<DriverId> driverIds);
		
		/// <summary>
		/// License input comes either as file bytes or as a serial string. The Update pair applies
		/// it, while the GetLicense*Content pair returns a LicenseInfo for the same kinds of input.
		/// </summary>
		LicenseInfo UpdateLicense(byte[] data);

		LicenseInfo UpdateLicenseSerial(String serial);

		LicenseInfo GetLicenseContent(byte[] data);

		LicenseInfo GetLicenseSerialContent(string serial);

		ProfileId AddProfile(string name, string description, FilterExpression filterExpression, IList<FolderId> folderIds);

		void UpdateProfileInfo(ProfileId profileId, string name, string description);

		void UpdateProfileFolders(ProfileId profileId, IList<FolderId> folderIds);

		void UpdateProfileFilter(ProfileId profileId, FilterExpression filterExpression);

		/// <summary>
		/// Cancel, pause and resume each take a batch of TaskId values and return nothing, so
		/// callers learn the result only by querying tasks again.
		/// </summary>
		void CancelTasks(IList<TaskId> taskIds);

		void PauseTasks(IList<TaskId> taskIds);

		void ResumeTasks(IList<TaskId> taskIds);

		IList<VolumeWithCvdCount> GetVolumes(IList<int> ids);


		/// <summary>
		/// Takes a single volume id and returns a TaskInfo for the move.
		/// </summary>
		TaskInfo MoveServiceFiles(int volumeId);

		void RemoveProfiles(IList<ProfileId> profileIds);

		void CancelLayerAssignments(IList<long> assignmentIds);

		/// <summary>
		/// Despite the name, the return type is ContainerDriverInfo for the given container.
		/// </summary>
		ContainerDriverInfo GetContainerProfileInfo(ContainerId id);

		IQueryPage<DriverInfo> NextDrivers(ConsolePageProperties pageProperties);

		DriverInfo GetDriverInfo(DriverId driverId);

		IList<AssignmentCompatibilityValidationResult> ValidateBILayersAssignment(IList<PvdId> pvds, ImageIdentifier biIdentifier, IList<ImageIdentifier> layerIdentifiers);

		IList<AssignmentCompatibilityValidationResult> ValidateLayersAssignment(IList<PvdId> pvds, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedlayerIdentifiers, IList<ImageIdentifier> removedlayerIdentifiers);

		void SetDriverEnabled(IList<DriverId> driverIds, bool enabled);

		/// <summary>
		/// SSL settings are applied per server id, and the certificate is located by subject name
		/// and issuer name strings.
		/// </summary>
		void SetSslParameters(int serverId, bool useSslTransport, int serverBindPort, string findCertificateBySubjectName, string findCertificateByIssuerName);

		void CollectSysReports(IList<ContainerId> containerIds, SysreportCollectionInfo sysreportCollectionInfo);

		void SetDriverLibrary(IList<PvdId> pvdIds);
		
		void SetDriverLibraryForReference(IList<PvdId> pvdIds);

		IList<AssignmentCompatibilityValidationResult> ValidateSetDriverLibrary(IList<PvdId> pvdIds);

		/// <summary>
		/// Credential checks return a list of problems; an empty list would carry no
		/// ValidationProblem entries.
		/// </summary>
		IList<ValidationProblem> ValidateDomainCredentials(string user, string password);

		void AllowWebAccess(IList<PvdId> pvdIds, bool allow);
		
		/// <summary>
		/// check whether any drivers has been added to the library
		/// </summary>
		bool DriversExists();

		IList<FolderInfo> ListProfileFolders(ProfileId profileId);

		IList<CvdUserBinding> ListCvdUsers(PvdId cvdId);

		void UpdateCvdUser(PvdId cvdId, CvdUserBinding updatedBinding);

		TaskInfo BiLessRebase(ContainerId containerId, PvdId pvdId, DomainInfo domainInfo, bool allowDecrypted);

		/// <summary>
		/// The LayerType argument lets one validation serve more than one capture kind, unlike
		/// ValidateStartAppLayerCapture, which is specific to one kind.
		/// </summary>
		AssignmentCompatibilityValidationResult ValidateCapture(ContainerId containerId, LayerType layerType);

		AssignmentAndDriveCompatibilityValidationResult ValidateBiLessRebase(ContainerId containerId, PvdId pvdId, DomainInfo domainInfo);

		AssignmentAndDriveCompatibilityValidationResult ValidateBiLessRebaseUOnly(ContainerId containerId, PvdId pvdId, DomainInfo domainInfo);

		/// <summary>
		/// Opens an import sequence identified by the returned int. UsmtOpenFile,
		/// UsmtTransferFileData, UsmtFinishImport and UsmtCancelImport all take that value as
		/// sessionId.
		/// </summary>
		int UsmtStartImport();

		/// <summary>
		/// Returns an int of the same type as the fileId taken by UsmtTransferFileData. The first
		/// chunk of data travels with the open call, and isLast marks the final chunk.
		/// </summary>
		int UsmtOpenFile(int sessionId, string path, byte[] data, bool isLast);

		/// <summary>
		/// Sends further chunks for an opened file; the isLast flag matches the one on
		/// UsmtOpenFile.
		/// </summary>
		void UsmtTransferFileData(int sessionId, int fileId, byte[] data, bool isLast);

		void UsmtFinishImport(int sessionId);

		void UsmtCancelImport(int sessionId);

		/// <summary>
		/// Returns the USMT information for the given OSVersion.
		/// </summary>
		UsmtInfo GetUsmtInfo(OSVersion osVersion);

		IList<LicenseKey> GetBILicenseKeys(ImageIdentifier biIdentifier);

		void SetBILicenseKeys(ImageIdentifier biIdentifier, IList<LicenseKey> keys);

		string[] GetBranchReflectorSubnets(ContainerId containerId);

		/// <summary>
		/// Overloaded with the next member; the extra appLayerIdentifiers list mirrors the two
		/// DeviceProvisioning overloads above.
		/// </summary>
		IList<AssignmentCompatibilityValidationResult> ValidateDeviceProvisioning(IList<ContainerId> containerIds, ImageIdentifier imageIdentifier, DomainInfo domainInfo);

		IList<AssignmentCompatibilityValidationResult> ValidateDeviceProvisioning(IList<ContainerId> containerIds, ImageIdentifier imageIdentifier, IList<ImageIdentifier> appLayerIdentifiers, DomainInfo domainInfo);

		/// <summary>
		/// Paired with ForceUploadPendingAssignmentDevice, which takes the same device and CVD ids.
		/// </summary>
		AssignmentAndDriveCompatibilityValidationResult ValidateForceUploadPendingAssignmentDevice(ContainerId deviceId, PvdId cvdId);

		TaskInfo ForceUploadPendingAssignmentDevice(ContainerId deviceId, PvdId cvdId);

		IList<BaseImageInfo> GetAppLayers(PvdId pvdId);

		IList<BaseImageInfo> GetAllEligibleAppLayers();

		IList<BaseImageInfo> GetAppLayersForCollectionsAndCvds(IList<PvdId> cvdIds);

		IList<BaseImageAssignedInfo> GetBiAssignedStatus(IList<PvdId> cvdIds);

		/// <summary>
		/// The ids and blockedIds pattern again, with a single target layer identifier.
		/// </summary>
		TaskInfo UpgradeToThisAppLayer(IList<PvdId> ids, IList<PvdId> blockedIds, ImageIdentifier upgradeToThisAppLayer);

		TaskInfo UpgradeToThisAppLayerReferenceCvds(IList<PvdId> ids, IList<PvdId> blockedIds, ImageIdentifier upgradeToThisAppLayer);

		IList<ManagementCvdInfo> GetReferenceCvds(IList<PvdId> pvdIds);

		bool ValidateCvdCouldBeFinalized(PvdId referenceCvdId);

		/// <summary>
		/// Returns an int for the registered node.
		/// </summary>
		int RegistGatewayServer(GatewayServerNode node);

		/// <summary>
		/// Returns success as a bool, and the out parameter also hands back a message string.
		/// </summary>
		bool ConfigureGatewayServer(GatewayServerNode node, out string message);


		AlarmInfo GetAlarm(PvdId pvdId);

		/// <summary>
		/// The setter takes SubnetBandwidthLimitInfo, while the getter returns the richer
		/// SubnetBandwidthLimitInfoWithUsage type.
		/// </summary>
		void UpdateSubnetBandwidthLimits(IList<SubnetBandwidthLimitInfo> limits);

		IList<SubnetBandwidthLimitInfoWithUsage> GetSubnetBandwidthLimits();
	}
}
