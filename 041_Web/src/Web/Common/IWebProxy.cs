/*
 * Declares the operations the web layer calls to read and change management data: policies, CVDs,
 * images and layers, containers, collections, volumes, tasks, events, reports, licenses,
 * configuration, drivers, servers and USMT imports. Listings take a PageProperties and return one
 * page as QueryPage or IQueryPage, while bulk actions take lists of typed ids such as PvdId,
 * ContainerId, CollectionId or TaskId. Many actions have a Validate counterpart taking similar
 * arguments, so callers can check first. The USMT methods share an int session id across a
 * sequence that starts with UsmtStartImport and ends with UsmtFinishImport or UsmtCancelImport.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ReportCommon;
using Ralsalia.Management.Common;
using Ralsalia.Common.Filter;
using System.IO;
using Ralsalia.Common.StatisticsInfrastructure;

namespace Web.Common
{
	/// <summary>
	/// An implementing class must supply every member, including overloads that differ only in
	/// parameter type, such as GetTasks with List&lt;TaskId&gt; and with IList&lt;TaskId&gt;; a
	/// call passing a List&lt;TaskId&gt; binds to the List overload because it is the closer match.
	/// </summary>
	public interface IWebProxy
	{
		/// <summary>
		/// Exposes the underlying IAdminApiLoader so a caller can work with it directly instead of
		/// through the members below.
		/// </summary>
		IAdminApiLoader GetApiProxy();
		DashBoardInfo GetDashboardData();

		/// <summary>
		/// Takes a PolicyIdentifier, whereas GetLatestPolicyVersion and GetPolicyVersions identify
		/// the policy by a bare int policyId.
		/// </summary>
		PolicyInfo GetPolicyInfo(PolicyIdentifier policy);
		// Reports
		Stream DownloadReports(IList<long> reportsIds);

		/// <summary>
		/// ValidateReportServer takes the same ReportServerInfo type, so a settings value can be
		/// checked before it is passed to SetReportServerInfo.
		/// </summary>
		ReportServerInfo GetReportServerInfo();
		void SetReportServerInfo(ReportServerInfo info);

		QueryPage<CollectionInfo> GetCollections(PageProperties props);
		QueryPage<CollectionInfo> GetCollectionsWithCount(PageProperties pageProperties);

        /// <summary>
        /// GetFactoryPolicyContent returns the same DesktopPolicy type with no arguments, so either
        /// result can be passed as the desktopPolicy argument of AddPolicy or UpdatePolicy.
        /// </summary>
        DesktopPolicy GetPolicyContent(PolicyIdentifier policy);
		ImageVersion GetLatestPolicyVersion(int policyId);
		DesktopPolicy GetFactoryPolicyContent();

		/// <summary>
		/// Changes only name and description and returns nothing; content changes go through
		/// UpdatePolicy, which returns a PolicyIdentifier.
		/// </summary>
		void UpdatePolicyInfo(PolicyIdentifier policyIdentifier, string name, string description);
		PolicyIdentifier UpdatePolicy(PolicyIdentifier policyIdentifier, DesktopPolicy desktopPolicy);

		/// <summary>
		/// Returns nothing, so a caller that needs the new policy's identifier has to look it up
		/// afterwards, for example through NextPolicies.
		/// </summary>
		void AddPolicy(string name, string description, DesktopPolicy desktopPolicy);

		IList<VolumeWithCvdCount> GetVolumes(IList<int> ids);

		QueryPage<ManagementCvdInfo> NextPvds(PageProperties pageProperties);

		QueryPage<ManagementCvdInfo> NextAllPvds(PageProperties pageProperties);

		/// <summary>
		/// Besides paging, biId, layerStatus and isBaseImage together narrow the CVD page to those
		/// tied to one image in one status.
		/// </summary>
		QueryPage<ManagementCvdInfo> NextBiImageCvds(PageProperties pageProperties, int biId, LayerStatus layerStatus, bool isBaseImage);

		QueryPage<PolicyInfo> NextPolicies(PageProperties props);

		QueryPage<VolumeWithCvdCount> NextVolumes(PageProperties pageProperties);

		/// <summary>
		/// Takes a single volume id, while ForceRemoveVolumes takes an int array, so validating
		/// several volumes means one call per id.
		/// </summary>
		IList<ValidationProblem> ValidateForceRemoveVolume(int id);
		
		QueryPage<ManagementCvdInfo> GetCvds(PageProperties pageProperties);
		/// <summary>
		/// Unlike the PageProperties overload, paging here is carried as plain ints together with a
		/// free-text query.
		/// </summary>
		QueryPage<ManagementCvdInfo> GetCvds(string query, int pageSize, int pageIndex);
		/// <summary>
		/// Takes no paging input at all, yet still returns a QueryPage like the paged overloads.
		/// </summary>
		QueryPage<ManagementCvdInfo> GetCentralizedCvds();

		QueryPage<BaseImageInfo> NextLayers(PageProperties pageProperties);

		QueryPage<LayerGroupInfo> NextLayerGroups(PageProperties pageProperties);

		IList<ExtendedArchiveInfo> GetCvdArchives(PvdId cvdId);

		/// <summary>
		/// Batch form of GetPvd; passing the ids in one list avoids one call per CVD.
		/// </summary>
		IList<ManagementCvdInfo> GetPvds(IList<PvdId> pvdIds);
	
		ManagementCvdInfo GetPvd(PvdId pvdId);

		IList<ContainerInfo> GetDevicesInfo(ContainerId[] deviceIds);

		void CancelLayerAssignments(IList<long> ids);

		/// <summary>
		/// Each Apply method carries an onlyCompleted flag; the assignment forms take long ids,
		/// while ApplyLayerDownloadTasks, ApplyMigrationTasks and ApplyProvisionTasks take TaskId
		/// lists.
		/// </summary>
		void ApplyMigrationAssignments(IList<long> ids, bool onlyCompleted);


		void ApplyProvisioningAssignments(IList<long> ids, bool onlyCompleted);

		void ApplyLayerDownloadTasks(IList<TaskId> taskIds, bool onlyCompleted);

		void ApplyLayerDownloadAssignment(IList<long> ids, bool onlyCompleted);

		/// <summary>
		/// Check for RevertToSnapshot, but it targets a ContainerId and has no allowDecrypted flag,
		/// while RevertToSnapshot targets a PvdId.
		/// </summary>
		ValidationResult ValidateRevertToSnapshot(ContainerId deviceId, ExtendedArchiveInfo snapshotInfo, DomainInfo domainInfo, bool restoreSysOnly);
		
		IList<BaseImageInfo> GetBaseImagesForUpdate();
		
		/// <summary>
		/// layerType is nullable, so callers may pass null instead of a LayerType.
		/// </summary>
		IList<BaseImageInfo> GetBaseImages(long deviceId, LayerType? layerType);

		QueryPage<TaskInfo> NextTasks(PageProperties pageProperties);

		QueryPage<TransactionInfo> NextTransactions(PageProperties pageProperties);

		/// <summary>
		/// Takes PageProperties like the other Next methods but returns a plain IList rather than a
		/// QueryPage.
		/// </summary>
		IList<SubTransactionInfo> NextSubTransactions(TransactionId aggregated, PageProperties pageProperties);

		QueryPage<EventInfo> NextEvents(PageProperties pageProperties);

		/// <summary>
		/// One method covers both directions: the ack flag applies to every id in the list.
		/// </summary>
		void AckEvents(IList<EventId> ids, bool ack);

		void DeleteEvents(IList<EventId> ids);

		/// <summary>
		/// Deletes by FilterExpression instead of by explicit ids, so the set removed is whatever
		/// the filter selects.
		/// </summary>
		void DeleteEventsByFilter(FilterExpression filters);

		QueryPage<AuditEventInfo> NextAuditEvents(PageProperties pageProperties);

		/// <summary>
		/// containerType chooses which kind of container fills the page;
		/// HandleUserAllContainersSearch takes the same pair in the same order.
		/// </summary>
		QueryPage<ContainerInfo> NextContainers(ContainerType containerType, PageProperties pageProperties);

		IList<ContainerInfo> GetPotentialBranchReflectors(ContainerId deviceId);

		ContainerCharacteristics GetContainerCharacteristics(ContainerId containerId);

		MachineInventory GetCvdMachineInventory(PvdId cvdId);

		ManagementCvdInfo GetCvdInfo(long cvdId);

		ContainerDriverInfo GetContainerProfileInfo(ContainerId containerId);

		IList<CvdUserBinding> GetCvdUsers(PvdId cvdId);

		void SetDriverLibrary(IList<PvdId> cvdIds);

		/// <summary>
		/// Collection-level validations return CollectionsAssignmentValidationResut, while per-CVD
		/// checks such as ValidateBiEnforcement return lists of
		/// AssignmentCompatibilityValidationResult.
		/// </summary>
		CollectionsAssignmentValidationResut ValidateSetCollectionDriverLibrary(IList<CollectionId> collectionIds);

		CollectionsAssignmentValidationResut ValidateEnforceAllCollectionLayers(IList<CollectionId> collectionIds);

		CollectionsAssignmentValidationResut ValidateCollectionBiAssignment(IList<CollectionId> collectionIds, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers, bool downloadOnly);

		CollectionsAssignmentValidationResut ValidateCollectionMigration(IList<CollectionId> collectionIds, DomainInfo domainInfo, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers);

		IList<AssignmentCompatibilityValidationResult> ValidateBiEnforcement(IList<PvdId> cvdIds);

		void RestartContainers(IList<ContainerId> containerIds);

		void SuspendContainers(IList<ContainerId> containerIds);

		void ResumeContainers(IList<ContainerId> containerIds);

		/// <summary>
		/// Unlike RestartContainers, SuspendContainers and ResumeContainers, this takes an extra
		/// markUploadNow flag that applies to every container in the list.
		/// </summary>
		void WakeUpContainer(IList<ContainerId> containerIds, bool markUploadNow);

		void RemovePolicies(IList<PolicyIdentifier> policyIdentifiers);

		void RemoveBaseImageVersion(IList<ImageIdentifier> biIdentifiers);

		/// <summary>
		/// includeReference is a single flag for the whole upgrade call.
		/// </summary>
		void UpgradePolicy(PolicyIdentifier policyIdentifier, bool includeReference);

		/// <summary>
		/// Same shape as GetBiVersions: an int id plus an ImageVersion upper bound.
		/// </summary>
		IList<PolicyInfo> GetPolicyVersions(int policyId, ImageVersion maxVersion);

		TaskInfo CollectSysReports(IList<ContainerId> containerIds, SysreportCollectionInfo sysreportCollectionInfo);

		TaskInfo CollectServerSysReport(int serverId, SysreportCollectionInfo sysreportCollectionInfo);

		void UpdateCvdComment(long cvdId, string comment);

		/// <summary>
		/// The reference variant below has the same parameters; the two differ only by name.
		/// </summary>
		void AssignDeviceToNewCvd(IList<ContainerId> deviceIds, PolicyIdentifier policyIdentifier, ImageIdentifier baseLayerIdentifier, IList<ImageIdentifier> appLayerIdentifiers, int volumeId);
		
		void AssignDeviceToNewReferenceCvd(IList<ContainerId> deviceIds, PolicyIdentifier policyIdentifier, ImageIdentifier baseLayerIdentifier, IList<ImageIdentifier> layerIdentifiers, int volumeId);

		/// <summary>
		/// Returns a TaskInfo, so the revert is tracked as a task; ConfirmRestorePendingDevice
		/// shares the allowDecrypted flag.
		/// </summary>
		TaskInfo RevertToSnapshot(PvdId cvdId, ExtendedArchiveInfo snapshotInfo, DomainInfo domainInfo, bool restoreSysOnly, bool allowDecrypted);

		void ConfirmRestorePendingDevice(ContainerId containerId, bool systemOnly, bool allowDecrypted);

		/// <summary>
		/// uOnly and allowDecrypted are passed through as given; the reference variant on the next
		/// entry takes the same arguments.
		/// </summary>
		TaskInfo AssignContainerToAnExistingCvd(ContainerId deviceId, PvdId cvdId, ImageIdentifier biIdentifier, IList<ImageIdentifier> addLayerIdentifiers, IList<ImageIdentifier> removeLayerIdentifiers, DomainInfo domainInfo, bool uOnly, bool allowDecrypted);

		TaskInfo AssignContainerToAnExistingReferenceCvd(ContainerId deviceId, PvdId cvdId, ImageIdentifier biIdentifier, IList<ImageIdentifier> addLayerIdentifiers, IList<ImageIdentifier> removeLayerIdentifiers, DomainInfo domainInfo, bool uOnly, bool allowDecrypted);

		TaskInfo BiLessRebase(ContainerId deviceId, PvdId cvdId, DomainInfo domainInfo);

		/// <summary>
		/// Takes List rather than IList for the layer lists, so a caller holding another IList
		/// implementation must copy it into a List first.
		/// </summary>
		ValidationResult ValidateRebase(ContainerId deviceId, PvdId cvdId, ImageIdentifier biIdentifier, List<ImageIdentifier> addedAppLayers, List<ImageIdentifier> removedAppLayers, DomainInfo domainInfo);

		ValidationResult ValidateBiLessRebase(ContainerId deviceId, PvdId cvdId, DomainInfo domainInfo);

		/// <summary>
		/// Same arguments as ValidateBiLessRebase; the two are separated only by name.
		/// </summary>
		ValidationResult ValidateBiLessRebaseUOnly(ContainerId deviceId, PvdId cvdId, DomainInfo domainInfo);

		AssignmentAndDriveCompatibilityValidationResult ValidateRestore(ContainerId deviceId);

		ValidationResult ValidateCaptureLayer(ContainerId deviceId, LayerType layerType);

		IList<ValidationResult> ValidateSetDriverLibrary(long cvdId);

		IList<AssignmentCompatibilityValidationResult> ValidateSetDriverLibrary(IList<PvdId> cvdIds);

		/// <summary>
		/// biid is a nullable int, so a capture can be requested without naming a base image.
		/// </summary>
		TaskInfo CaptureLayer(PvdId cvdId, int? biid, string name, string description, ImageVersion imageVersion, LayerType layerType, IList<LicenseKey> licenseKeys);

		TaskInfo StartAppLayerCapture(ContainerId containerId, PolicyIdentifier policyId, int volumeId);

		/// <summary>
		/// Three overloads: no time bounds, a start time, or a start and end time.
		/// </summary>
		IList<TimelineInfo> GetDeviceHistory(long cvdId);

		IList<TimelineInfo> GetDeviceHistory(long cvdId, DateTime startTime);

		IList<TimelineInfo> GetDeviceHistory(long cvdId, DateTime startTime, DateTime endTime);

		/// <summary>
		/// Defaults apply when omitted: a call with only userInput asks for up to 4 users and 7
		/// CVDs per user. Defaults on an interface are taken from the static type used at the call,
		/// so calling through an implementing class uses that class's defaults instead.
		/// </summary>
		IList<UserCvdQuickSearchInfo> HandleUserCvdQuickSearch(string userInput, int maxNumOfUsers = 4, int maxNumOfCvdsPerUser = 7);

		QueryPage<UserCvdQuickSearchInfo> HandleUserCvdSearch(PageProperties props);

		QueryPage<ManagementCvdInfo> HandleUserAllCvdsSearch(PageProperties props);

		QueryPage<ContainerInfo> HandleUserAllContainersSearch(ContainerType type, PageProperties props);

		/// <summary>
		/// blocked is passed alongside ids, and mCleanup is a single flag for the whole task.
		/// </summary>
		TaskInfo EnforceAllLayers(IList<PvdId> ids, IList<PvdId> blocked, bool mCleanup);

		Version GetServerVersion();

		/// <summary>
		/// Takes no arguments, so the result depends on the context of the calling session rather
		/// than on any parameter.
		/// </summary>
		PermissionsListInfo GetPermissions();

		IList<AdGroupInfo> ListAdGroups(ContainerId containerId);

		EventInfo GetEventInfo(long eventId);

		AuditEventInfo GetAuditEventInfo(long eventId);

		TransactionInfo GetTransaction(long transactionId);

		/// <summary>
		/// Overloads the IList&lt;TaskId&gt; GetTasks declared further down; implementations must
		/// provide both.
		/// </summary>
		IList<TaskInfo> GetTasks(List<TaskId> taskIds);

		IList<EventInfo> GetEvents(IList<EventId> eventIds);

		AssignmentInfo GetAssignment(long assignmentId);

		AlarmInfo GetAlarmInfo(long alarmId);

		/// <summary>
		/// These projection methods return IQueryPage, while GetShortDisconnectInfo,
		/// GetAssignmentProjections and most Next methods return the concrete QueryPage.
		/// </summary>
		IQueryPage<QueryProjectionsResult> GetTransactionProjections(PageProperties pageProperties);

		IQueryPage<QueryProjectionsResult> GetCvdProjections(PageProperties pageProperties);

		IQueryPage<QueryProjectionsResult> GetSubTransactionProjections(PageProperties pageProperties);

		/// <summary>
		/// Returns a list of all the containers/cvds that are disconencted for less than a minute in the
		/// last "hoursBack" number (Eg. in order to include the last 3 days use '72')
		/// </summary>
		QueryPage<QueryProjectionsResult> GetShortDisconnectInfo(PageProperties pageProperties, int hoursBack);

		QueryPage<AssignmentInfo> NextAssignments(PageProperties pageProperties);
		/// <summary>
		/// collectionId is a plain int here, whereas NextCollectionCvds takes a CollectionId.
		/// </summary>
		QueryPage<AssignmentInfo> NextCollectionAssignments(PageProperties pageProperties, int collectionId);

		QueryPage<QueryProjectionsResult> GetAssignmentProjections(PageProperties pageProperties);
		
		IQueryPage<QueryProjectionsResult> GetDeviceProjections(PageProperties pageProperties, ContainerType containerType);

		AdData ListAdData();

		/// <summary>
		/// Returns IList&lt;TaskInfo&gt;, while DeleteReferenceCvds returns
		/// IEnumerable&lt;TaskInfo&gt;, so a caller needing a count from the latter must enumerate
		/// it.
		/// </summary>
		IList<TaskInfo> DeleteCvds(IList<PvdId> cvdIds);

		/// <summary>
		/// Returns a bool for a single task, unlike PauseTasks, ResumeTasks and CancelTasks, which
		/// return nothing.
		/// </summary>
		bool RemoveTask(TaskId taskId);

		void PauseTasks(IList<TaskId> taskIds);

		void ResumeTasks(IList<TaskId> taskIds);

		void CancelTasks(IList<TaskId> taskIds);

		void ApplyMigrationTasks(IList<TaskId> ids, bool onlyCompleted);

		void ApplyProvisionTasks(IList<TaskId> ids, bool onlyCompleted);

        IList<TaskInfo> GetTasks(IList<TaskId> taskIds);

		void AllowWebAccess(long cvdId, bool isAllowed);

		TaskInfo ArchiveCvds(IList<PvdId> cvdIds);

		TaskInfo ArchiveReferenceCvds(IList<PvdId> referenceCvdIdsList);

		/// <summary>
		/// policyVersion is a string, whereas other version parameters in this interface use
		/// ImageVersion.
		/// </summary>
		void AssignPolicy(IList<PvdId> cvdIds, int policyId, string policyVersion);

		IList<BaseImageInfo> GetAppLayers(PvdId cvdId);

		IList<BaseImageInfo> GetAllEligibleAppLayers();

		IList<BaseImageInfo> GetAppLayersForCvds(IList<PvdId> cvdIds);

		IList<BaseImageInfo> GetAppLayersWithAssignStatusForCvds(IList<PvdId> cvdIds);

		IList<BaseImageInfo> GetAppLayersWithAssignStatusForCollections(IList<CollectionId> collectionIds);

		QueryPage<ManagementCvdInfo> NextCollectionCvds(CollectionId collectionId, PageProperties pageProperties);

		/// <summary>
		/// Returns the new CollectionId, which is the handle RemoveCollection and
		/// UpdateCollectionInfo take.
		/// </summary>
		CollectionId AddCollection(string name, string description, FilterExpression filter);
		void RemoveCollection(CollectionId collectionId);

		void AllowCollectionNetworkOperations(IList<CollectionId> collectionIds, bool allow);

		void WakeUpCollection(IList<CollectionId> collectionIds);

		void RestartCollection(IList<CollectionId> collectionIds);

		/// <summary>
		/// Returns one total for all given collections.
		/// </summary>
		int GetCvdCount(IList<CollectionId> collectionIds);

		/// <summary>
		/// Volume operations take int arrays of ids, unlike most bulk methods here, which take
		/// IList.
		/// </summary>
		void SetVolumeUserState(int[] volumeId, VolumeUserState state);

		void AddVolume(string name, string path, string description);

		void UpdateVolumeInfo(int id, string name, string path, string description);

		void MountVolumes(int[] volumeId);

		void UnmountVolumes(int[] volumeId);

		void RemoveVolumes(int[] volumeId);

		void ForceRemoveVolumes(int[] volumeId);

		IList<CollectionInfo> GetCvdStaticCollections(long cvdId);

		/// <summary>
		/// Takes an int collection id and a long[] of CVD ids, not CollectionId and PvdId as
		/// elsewhere.
		/// </summary>
		void AddCvdsToCollection(int collectionId, long[] cvdIds);

		void RemoveCvdsFromCollection(int collectionId, long[] cvdIds);

		void AssignCollectionPolicy(CollectionId collectionId, PolicyIdentifier policyIdentifier);

		IList<CollectionInfo> GetCollections(IList<CollectionId> ids);

		void UpdateCollectionInfo(CollectionId id, string name, string description, FilterExpression filterExpression);
		
		CeipInfo GetCeipInfo();

		bool SetCeip(CeipInfo info);

		/// <summary>
		/// entityId is nullable, so a feature can be recorded without tying it to an entity.
		/// </summary>
		void CeipRecord(string featureName, long? entityId, Dictionary<string, string> info);

		QueryPage<ReportInfo> NextReports(PageProperties pageProperties);

		/// <summary>
		/// Returns a ReportId, which GetReportData and GetReportContent accept; the Web variant
		/// returns a ScheduleResult instead.
		/// </summary>
		ReportId GenerateCvdIntegrityReport(string reportName, long cvdId, CvdIntegrityMode integrityMode);

		ScheduleResult GenerateWebCvdIntegrityReport(string reportName, long cvdId, CvdIntegrityMode integrityMode);
		
		ReportId GenerateDeviceHardwareReport(string reportName, IList<PvdId> pvdIds, IList<CollectionId> collectionIds);

		ReportData GetReportData(ReportId reportId);

		/// <summary>
		/// Identified by an int plus a ReportType rather than a ReportId.
		/// </summary>
		ReportData GetScheduleReportData(int reportId, ReportType reportType);

		/// <summary>
		/// Returns the content as raw bytes in the requested ReportFormat.
		/// </summary>
		byte[] GetReportContent(ReportId reportId, ReportFormat reportFormat);

		void MoveCvdVolume(IList<PvdId> pvds, int volumeId);

		MachineInventory GetBiMachineInventory(ImageIdentifier biIdentifier);

		IList<LicenseKey> GetBiLicenseKeys(ImageIdentifier biIdentifier);

		IList<ValidationResult> ValidateBiAssignmentForDevice(IList<ContainerId> containerIds, ImageIdentifier biIdentifier, IList<ImageIdentifier> layerIdentifiers);

		AgentInformation GetContainerAgentInfo(ContainerId containerId);

		/// <summary>
		/// Returns the values for the given config parmater (T)
		/// </summary>
		/// <param name="paramName">the parameter name</param>
		/// <param name="defaultValue">the default value incase of object passed wrongly</param>
		/// <returns>value of correct type</returns>
		T GetConfigParam<T>(string paramName, T defaultValue);

		/// <summary>
		/// Returns a disctionary of <config parm name, config parm value> for the given group
		/// </summary>
		/// <returns>disctionary of <config parm name, config parm value></returns>
		Dictionary<string, string> GetConfigParamsByGroup(string group);

		LicenseInfo GetLicenseInfo();

		/// <summary>
		/// UpdateLicenseSerial and UpdateLicense take a serial string or license bytes plus isRvm;
		/// GetSerialContent and GetLicenseContent take the same inputs without isRvm and return the
		/// same LicenseInfo type.
		/// </summary>
		LicenseInfo UpdateLicenseSerial(string serial, bool isRvm);

		LicenseInfo UpdateLicense(byte[] data, bool isRvm);

		LicenseInfo GetLicenseContent(byte[] data);

		LicenseInfo GetSerialContent(string serial);

		EmailSettingInfo GetEmailSetting();
		/// <summary>
		/// Pairs with GetEmailSetting over one EmailSettingInfo type, so a read value can be edited
		/// and written back.
		/// </summary>
		void UpdateEmailSetting(EmailSettingInfo info);

		StatisticEntityMap GetEntities();

		StatisticsCollectorWrapper GetStatistics(int pageSize);

		/// <summary>
		/// Adds a DateTime to the GetStatistics shape; PruneStatistics takes a DateTime too and
		/// returns a string.
		/// </summary>
		StatisticsCollectorWrapper GetFilteredStatistics(int pageSize, DateTime timeStamp);

		string PruneStatistics(DateTime timeStamp);

		ActiveDirectoryEntity GetActiveDirectoryUserByUsername(string username);

		void UpdateBaseImageInfo(ImageIdentifier imageIdentifier, string name, string description);

		/// <summary>
		/// Takes a report path string, the same kind of path GenerateReport takes.
		/// </summary>
		ReportingParameter[] GetReortParameters(string path);

		/// <summary>
		/// typeFilters is a bool array passed together with the name.
		/// </summary>
		ReportingCatalogItem[] ListReports(string name, bool[] typeFilters);

		ReportingCatalogItem[] ListReportsByName(string searchString);

		/// <summary>
		/// sessionId here is a string and unrelated to the int session of the USMT import calls.
		/// </summary>
		Stream GenerateReport(string path, string sessionId, string format);

		void DeleteReports(IList<string> reports);

		/// <summary>
		/// Takes ParameterValue[] and a format string and returns a string rather than a
		/// ValidationProblem list.
		/// </summary>
		string ValidateReportGeneration(string path, ParameterValue[] parameterValues, string format);

		ReportingCatalogItem ReportingCreateReport(string report, string description, byte[] definition);

		ReportingCatalogItem ReportingUpdateReport(string report, string name, string description, byte[] definition);

		IList<ValidationProblem> ValidateReportServer(ReportServerInfo serverInfo);

		void SetDriverLibraryForReference(IList<PvdId> referenceCvdIds);

		/// <summary>
		/// Mixes IList and List: the target list may be any IList, but pvdIds must be a List.
		/// </summary>
		TaskInfo EnforceBaseImageToReference(IList<PvdId> targetReferencePvdIds, List<PvdId> pvdIds, bool mcleanup);

		void AssignPolicyToReference(IList<PvdId> referenceCvdIdsList, int policyId, string policyVersion);

		/// <summary>
		/// Returns IEnumerable&lt;TaskInfo&gt;, while DeleteCvds returns IList&lt;TaskInfo&gt;.
		/// </summary>
		IEnumerable<TaskInfo> DeleteReferenceCvds(IList<PvdId> referenceCvdIdsList);

		IList<LicenseKey> GetLicenseKeysFromCharacteristicsIfExist(ContainerId containerId, ImageIdentifier previousBiVersion);

		AssignmentCompatibilityValidationResult ValidateStartAppLayerCapture(ContainerId deviceId);

		IList<AssignmentCompatibilityValidationResult> ValidateEndpointProvisioning(IList<ContainerId> deviceIds, ImageIdentifier layerIdentifier, IList<ImageIdentifier> appLayerIdentifiers, DomainInfo domainInfo);

		IList<AssignmentCompatibilityValidationResult> ValidateSelfEndpointProvisioning(IList<ContainerId> deviceIds, LayerGroupId layerGroupId, ImageIdentifier layerIdentifier, IList<ImageIdentifier> appLayerIdentifiers, DomainInfo domainInfo);

		/// <summary>
		/// downloadOnly defaults to false; as with other interface defaults, the value used depends
		/// on the static type the call goes through.
		/// </summary>
		TaskInfo ProvisionEndpoint(IList<ContainerId> deviceIds, IList<ContainerId> blocked, ImageIdentifier layerIdentifier, IList<ImageIdentifier> appLayerIdentifiers, PolicyIdentifier policyIdentifier, DomainInfo domainInfo, int volumeId, bool downloadOnly = false);

		TaskInfo SelfProvisionEndpoint(IList<ContainerId> deviceIds, IList<ContainerId> blocked, LayerGroupId layerGroupId, ImageIdentifier layerIdentifier, IList<ImageIdentifier> appLayerIdentifiers, PolicyIdentifier policyIdentifier, DomainInfo domainInfo, int volumeId);

		/// <summary>
		/// GetConfigParamsByGroup returns the same Dictionary&lt;string, string&gt; shape, so its
		/// result can be edited and passed back here; problems come back as a list.
		/// </summary>
		IList<ValidationProblem> SetConfigParams(Dictionary<string, string> configParams);

		byte[] ProgramFileBiDiff(ImageIdentifier biId1, IList<ImageIdentifier> biId2);

		/// <summary>
		/// Returns raw bytes; the bool flags enforce, mCleanup and plain are passed as given.
		/// </summary>
		byte[] ProgramFileCvdDiff(ImageIdentifier biId, IList<ImageIdentifier> addedAppLayers, IList<ImageIdentifier> removedAppLayers, IList<PvdId> cvdIds, IList<CollectionId> collectionIds, bool enforce, bool mCleanup, bool plain);

		/// <summary>
		/// The reference variant on the following entries takes no downloadOnly flag.
		/// </summary>
		TaskInfo AssignBi(IList<PvdId> ids, IList<PvdId> blocked, ImageIdentifier biIdentifier, bool downloadOnly = false);

		TaskInfo AssignBiToReference(IList<PvdId> ids, IList<PvdId> blocked, ImageIdentifier biIdentifier);

		TaskInfo UpdateAppLayers(IList<PvdId> ids, IList<PvdId> blocked, IList<ImageIdentifier> identifierAdd, IList<ImageIdentifier> identifierRemove, bool downloadOnly = false);

		TaskInfo UpdateAppLayersToReference(IList<PvdId> ids, IList<PvdId> blocked, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers);

		IList<BaseImageInfo> GetBiVersions(int biId, ImageVersion maxVersion);

		IList<ManagementCvdInfo> GetAssociatedCvds(TaskId taskId);

		IList<BaseImageInfo> GetUpdateCandidateAppLayersForDevice(ContainerId deviceId);

		AssignmentAndDriveCompatibilityValidationResult ValidateCreateReferenceCvdFromBi(ContainerId containerId, ImageIdentifier baseImageIdentifier);

		TaskInfo CreateReferenceCvdFromBi(ImageIdentifier baseImageIdentifier, ContainerId containerId, PolicyIdentifier policyIdentifier);

		QueryPage<CvdMigrationDownloadStatusInfo> NextCvdsMigrationDownloadOnlyStatuses(PageProperties pageProperties);

		/// <summary>
		/// Takes pairs as an IDictionary&lt;PvdId, DomainInfo&gt;, while Migrate takes a
		/// List&lt;CvdIdDomainInfoPair&gt;, so callers convert between the two shapes.
		/// </summary>
		IList<AssignmentCompatibilityValidationResult> ValidateMigration(IDictionary<PvdId, DomainInfo> migrationPairs, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers);

		TaskInfo Migrate(List<CvdIdDomainInfoPair> migrationPairs, List<PvdId> pvdIds, ImageIdentifier layerIdentifier, IList<ImageIdentifier> appLayerIdentifiers, bool downloadOnly);

		void SetBiLicenseKeys(ImageIdentifier biIdentifier, IList<LicenseKey> changedKeys);

		ContainerInfo GetContainerInfo(ContainerId containerId);

		/// <summary>
		/// Same downloadOnly flag as AssignBi and UpdateAppLayers, checked against a list of
		/// PvdIds.
		/// </summary>
		IList<AssignmentCompatibilityValidationResult> ValidateLayersAssignment(IList<PvdId> pvds, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayerIdentifiers,
			IList<ImageIdentifier> removedLayerIdentifiers, bool downloadOnly);

		IEnumerable<FolderInfo> ListDriversFolders(FolderId folderId);

		QueryPage<DriverInfo> NextDrivers(PageProperties pp);

		QueryPage<ProfileInfo> NextProfiles(PageProperties pp);

		QueryPage<DriverInfo> NextFolderDrivers(FolderId folderId, PageProperties pp);

		DriverInfo GetDriverInfo(DriverId driverId);

		/// <summary>
		/// Returns nothing, so it produces no value the caller can inspect.
		/// </summary>
		void ValidateFolderName(string name, FolderId parentFolder);

		FolderId AddFolder(string name, FolderId parentFolder);

		/// <summary>
		/// Returns a bool, unlike RenameFolder and AddFolder, which return void and a FolderId.
		/// </summary>
		bool RemoveFolder(FolderId folderId);

		void RenameFolder(FolderId folderId, string name);

		IList<FolderInfo> ListAllFolders();

		void DeleteDrivers(IList<DriverId> ids);

		void RemoveProfiles(IList<ProfileId> ids);

		void SetDriverEnabled(IList<DriverId> driverIds, bool enabled);

		void AddDriversToFolder(FolderId folderId, IList<DriverId> drivers);

		/// <summary>
		/// Takes a UNC path string; keepFolderStructure is a single flag for the whole import.
		/// </summary>
		void ImportDrivers(string uncPath, FolderId folderId, bool keepFolderStructure);

		void RemoveDriversFromFolder(FolderId folderId, IList<DriverId> drivers);

		IList<BaseImageAssignedInfo> GetBiAssignedStatus(List<PvdId> cvdIds);

		IList<FolderInfo> GetProfileFolders(ProfileId profileId);

		void AddProfile(ProfileInfo profile, IList<FolderId> folders);

		void EditProfile(ProfileInfo profile, IList<FolderId> folders);

		ContainerInfo ForceUpload(ContainerId containerId);

		ContainerInfo ForceUploadReference(ContainerId containerId);

		TaskInfo MoveServiceFiles(int volumeId);

		IList<SubnetBandwidthLimitInfoWithUsage> GetSubnetBandwidthLimits();

		void UpdateSubnetBandwidthLimits(IList<SubnetBandwidthLimitInfo> limits);

		void RebuildLocalCache(IList<ContainerId> containerIds);

		/// <summary>
		/// One bool sets the paused state of every container in the list; EnableBranchReflector
		/// works the same way for enabled.
		/// </summary>
		void PauseBranchReflector(IList<ContainerId> containerIds, bool paused);
		
		void EnableBranchReflector(IList<ContainerId> containerIds, bool enabled);

		string[] GetBranchReflectorSubnets(ContainerId containerId);

		/// <summary>
		/// subnets is a string array, the same type GetBranchReflectorSubnets returns, so a read
		/// value can be passed back here.
		/// </summary>
		void ConfigureBranchReflector(ContainerId containerId, int maxConnections, int cacheSizeInGb, string[] subnets, string cacheDrive);

		QueryPage<ServerNode> NextServers(PageProperties pageProperties);

		QueryPage<CombinedMgmtNode> NextMongoServerNodes(PageProperties pageProperties);

		QueryPage<GatewayServerNode> NextGatewayServers(PageProperties pageProperties);

		void RemoveGatewayServers(IList<int> gatewayServerIds);

		IList<ValidationProblem> ValidateDomainCredentials(string user, string password);

		ServerNode ConfigureServer(ServerNode serverNode);

		void RemoveServers(IList<int> serverIds);

		/// <summary>
		/// One start flag covers all listed servers; the result returns the ServerNode entries.
		/// </summary>
		IList<ServerNode> StartStopServers(List<int> toList, bool start);

		GatewayServerNode ConfigureGateway(GatewayServerNode node);

		UsmtInfo GetUsmtInfo(OSVersion osVersion);

		/// <summary>
		/// Returns the int session id that every later Usmt call takes as sessionId.
		/// </summary>
		int UsmtStartImport();

		/// <summary>
		/// Returns an int that matches the fileId parameter of UsmtTransferFileData; isLast marks
		/// whether data is the final chunk.
		/// </summary>
		int UsmtOpenFile(int sessionId, string path, byte[] data, bool isLast);

		/// <summary>
		/// Takes both sessionId and the fileId from UsmtOpenFile; isLast again marks the final
		/// chunk.
		/// </summary>
		void UsmtTransferFileData(int sessionId, int fileId, byte[] data, bool isLast);

		void UsmtFinishImport(int sessionId);

		void UsmtCancelImport(int sessionId);

		/// <summary>
		/// Overloaded on the id list type: PvdIds return an int count, while TaskIds return
		/// ApplyLayersTaskData.
		/// </summary>
		int GetNumberOfCvdsWithOngoingAssignmentsCount(IList<PvdId> cvdIds);

		ApplyLayersTaskData GetNumberOfCvdsWithOngoingAssignmentsCount(IList<TaskId> taskIds);

		/// <summary>
		/// Generic read with a default value, while SetUserPreferenceParam takes a string, so typed
		/// values go in as strings.
		/// </summary>
		T GetUserPreferenceParam<T>(string key, T defaultValue);

		void SetUserPreferenceParam(string key, string value);

		/// <summary>
		/// This call checks if the management server is set in ConfigParams with a local path,and if components are OnVsphere 
		/// currently , therefore it cannot move to high availability setup (OnPVSAN), if it returns true, it cannot move to
		/// high availability setup
		/// </summary>
		/// <returns>string if the warning or null</returns>
		string ManagementHighAvailabilityWarningMessage();

		/// <summary>
		/// Moves the sis2 files from specific server,only if it's the active one in the group
		/// </summary>
		/// <param name="serverId">id of the server</param>
		/// <param name="newVolumePath">path of the new volume</param>
		void MoveSis2Data(int serverId, string newVolumePath);

		/// <summary>
		/// Returns nothing, whereas DeleteCvds returns the TaskInfo entries it creates.
		/// </summary>
		void DeleteContainers(IList<ContainerId> containerIds);

	}
}
