/*
 * Declares one interface of administrative operations, grouped by name into reporting, base images
 * and layers, containers and CVDs, assignment validation, policies and BI rules, roles and groups,
 * collections, drivers and profiles, volumes and servers, licensing, statistics and configuration.
 * Only signatures are here, so all behavior, errors and threading belong to the implementing
 * class. Reads follow a recurring shape: NextX methods take PageProperties and return IQueryPage,
 * GetXPageOf methods add one identifier, and GetX methods take a list of identifiers and return
 * IList, IQueryResult or IEnumerable. Many mutating operations have a Validate method with a
 * matching argument list, such as BiLessRebase and ValidateBiLessRebase.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.StatisticsInfrastructure;
using Ralsalia.Management.Common;
using Ralsalia.Management.ReportCommon;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Volumes;
using PermissionsListInfo = Ralsalia.Management.Common.PermissionsListInfo;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// A class implementing this interface must supply every member. Several names are overloaded,
    /// among them DeviceProvisioning, ValidateBiProvisioining, UpdateLicense, GetStatistics,
    /// NextDrivers and GetBaseImage, so an implementer must match each parameter list exactly. A
    /// caller passing a bare null where two overloads differ only in parameter type gets an
    /// ambiguous-call compile error.
    /// </summary>
    public interface IAdminApiLogic
    {
        /// <summary>
        /// publisher is typed as object, so the signature accepts any reference, a boxed value or
        /// null. Nothing at this level says what it must identify.
        /// </summary>
        void Shutdown(object publisher);
        ReportingParameter[] ReportingGetReportParameters(string path);
        /// <summary>
        /// typeFileters is a bool array whose length and per-index meaning are not fixed by the
        /// signature. Callers and the implementation must agree on them, and an empty or null array
        /// is not ruled out by the type.
        /// </summary>
        ReportingCatalogItem[] ReportingListReports(string searchString, bool[] typeFileters);
        ReportingCatalogItem[] ReportingListReportsByName(string searchString);
        /// <summary>
        /// The report definition travels as a raw byte array, and the result is a single
        /// ReportingCatalogItem rather than a list.
        /// </summary>
        ReportingCatalogItem ReportingCreateReport(string report, string description, byte[] definition);
        /// <summary>
        /// Unlike ReportingValidateReportGeneration, which returns a single string, this validator
        /// returns a list of ValidationProblem, so several problems can be reported at once.
        /// </summary>
        IList<ValidationProblem> ValidateReportServer(ReportServerInfo serverInfo);
        void ReportingDeleteItems(IList<string> reports);
        /// <summary>
        /// Takes both report and name as separate strings alongside the definition bytes, so the
        /// item being addressed and the name value are passed independently.
        /// </summary>
        ReportingCatalogItem ReportingUpdateReport(string report, string name, string description, byte[] definition);
        /// <summary>
        /// Returns System.IO.Stream, which is why System.IO is imported; DownloadReports is the
        /// only other member returning a Stream. Stream implements IDisposable, so whoever ends up
        /// holding it decides when it is closed.
        /// </summary>
        Stream ReportingGenerateReport(string reportPath, string sessionId, string format, string devInfo);
        /// <summary>
        /// Takes the same reportPath and format strings as ReportingGenerateReport but a
        /// ParameterValue array instead of a session id, and reports its outcome as a string.
        /// </summary>
        string ReportingValidateReportGeneration(string reportPath, ParameterValue[] parameters, string format);
        /// <summary>
        /// GetEmailSettingInfo and SetEmailSettingInfo, like the report server pair below, exchange
        /// the same info type in both directions, so a caller can read, change and write back one
        /// object.
        /// </summary>
        EmailSettingInfo GetEmailSettingInfo();
        void SetEmailSettingInfo(EmailSettingInfo info);
        ReportServerInfo GetReportServerInfo();
        void SetReportServerInfo(ReportServerInfo info);
        /// <summary>
        /// Image metadata is addressed by ImageIdentifier, while RemoveBaseImageVersion takes a
        /// list of identifiers so several versions go in one call.
        /// </summary>
        void UpdateBaseImageInfo(ImageIdentifier imageIdentifier, string name, string description);
        void RemoveBaseImageVersion(IList<ImageIdentifier> biIdentifiers);
        /// <summary>
        /// Overloaded with GetBaseImage(string, ImageVersion) further down. One looks an image up
        /// by identifier, the other by name plus version, and both return a single BaseImage.
        /// </summary>
        BaseImage GetBaseImage(ImageIdentifier biIdentifier);
        IList<BaseImage> GetAllBaseImages();
        /// <summary>
        /// Returns bool, so the outcome of removing one task is reported through the return value.
        /// CancelTasks, PauseTasks and ResumeTasks take lists and return nothing.
        /// </summary>
        bool RemoveTask(TaskId taskId);
        /// <summary>
        /// Task in this file is not System.Threading.Tasks.Task, because that namespace is not
        /// imported; it comes from an enclosing or imported namespace. Layer changes are split into
        /// added and removed lists, and isReference and uOnly are independent flags. uOnly has no
        /// matching flag on ValidateRebase.
        /// </summary>
        Task AssignContainerToAnExistingCvd(ContainerId containerId, PvdId cvdId, ImageIdentifier biIdentifier,
            IList<ImageIdentifier> addedLayerIds, IList<ImageIdentifier> removedLayerIds, bool isReference, DomainInfo domainInfo, bool uOnly);
        /// <summary>
        /// Takes no image identifier, only the container, CVD and domain. The same three arguments
        /// go to ValidateBiLessRebase and ValidateBiLessRebaseUOnly.
        /// </summary>
        Task BiLessRebase(ContainerId containerId, PvdId pvdId, DomainInfo domainInfo);
        /// <summary>
        /// Handles many containers in one call and returns a list of CvdDevicePair rather than a
        /// Task. volumeId is a plain int, so its valid range is not enforced by the type.
        /// </summary>
        IList<CvdDevicePair> AssignContainerToNewCvd(IList<ContainerId> containerIds, PolicyIdentifier policyIdentifier,
            ImageIdentifier biIdentifier, IList<ImageIdentifier> layers, int volumeId, bool isRefernce);
        void RejectContainers(IList<ContainerId> containerIds);
        void ConfirmRestore(ContainerId containerId, bool systemOnly, bool reference);
        Container ForceUpload(ContainerId containerId, bool reference);
        void RemoveContainers(IList<ContainerId> containersIds);
        /// <summary>
        /// Targets are given as an IDictionary keyed by PvdId. Dictionary keys are unique, so each
        /// CVD appears once with exactly one DomainInfo. The pair lists taken by UpdateAppLayers
        /// and AssignBaseAndAppLayers do not rule out duplicates through their type.
        /// </summary>
        Task AssignBi(IDictionary<PvdId, DomainInfo> assignBiPairs, IList<PvdId> blocked, ImageIdentifier biIdentifier, AssignBiFlags assignFlags);


        /// <summary>
        /// Takes no base image identifier, only added and removed layer lists.
        /// AssignBaseAndAppLayers below has the same parameters plus an ImageIdentifier. Both share
        /// AssignBiFlags with AssignBi.
        /// </summary>
        Task UpdateAppLayers(IList<CvdIdDomainInfoPair> cvdPairs, IList<PvdId> blocked,
            IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers,
            AssignBiFlags assignFlags);


        Task AssignBaseAndAppLayers(IList<CvdIdDomainInfoPair> cvdPairs, IList<PvdId> blocked, ImageIdentifier biIdentifier,
            IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers,
            AssignBiFlags assignFlags);

        /// <summary>
        /// The four DeviceProvisioning overloads differ in how targets and layers are given: bare
        /// ids, ids plus a layer list, ContainerIdDomainInfoPair items carrying their own domain
        /// (so that overload has no DomainInfo parameter), or ids plus a LayerGroupId. downloadOnly
        /// is an optional parameter. A caller going through this interface gets the default false
        /// declared here, whatever default an implementation declares.
        /// </summary>
        Task DeviceProvisioning(IList<ContainerId> ids, IList<ContainerId> blocked, ImageIdentifier biIdentifier, PolicyIdentifier policyIdentifier, DomainInfo domainInfo, int volumeId, bool downloadOnly = false);
        Task DeviceProvisioning(IList<ContainerId> ids, IList<ContainerId> blocked, ImageIdentifier biIdentifier, IList<ImageIdentifier> layers, PolicyIdentifier policyIdentifier, DomainInfo domainInfo, int volumeId, bool downloadOnly = false);
        Task DeviceProvisioning(IList<ContainerIdDomainInfoPair> devicePairs, IList<ContainerId> blocked, ImageIdentifier biIdentifier, IList<ImageIdentifier> layers, PolicyIdentifier policyIdentifier,  int volumeId, bool downloadOnly = false);
        Task DeviceProvisioning(IList<ContainerId> ids, IList<ContainerId> blocked, LayerGroupId layerGroupId, ImageIdentifier biIdentifier, IList<ImageIdentifier> layers, PolicyIdentifier policyIdentifier, DomainInfo domainInfo, int volumeId, bool downloadOnly = false);

        /// <summary>
        /// Overloaded with the next declaration, which adds a list of added layer identifiers. Both
        /// return one AssignmentCompatibilityValidationResult per list element rather than a single
        /// verdict.
        /// </summary>
        IList<AssignmentCompatibilityValidationResult> ValidateBiAssignment(IList<PvdId> cvdIds,
            ImageIdentifier biIdentifier);

        IList<AssignmentCompatibilityValidationResult> ValidateBiAssignment(IList<PvdId> cvdIds,
            ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayerIdentifiers);

        /// <summary>
        /// The two ValidateLayersAssignment overloads differ only by a trailing bool downloadOnly,
        /// which has no default, so a caller chooses the overload by passing the bool or leaving it
        /// out.
        /// </summary>
        IList<AssignmentCompatibilityValidationResult> ValidateLayersAssignment(IList<PvdId> cvdIds,
            ImageIdentifier biIdentifier,
            IList<ImageIdentifier> addedLayerIdentifiers,
            IList<ImageIdentifier> removedLayerIdentifiers);

        IList<AssignmentCompatibilityValidationResult> ValidateLayersAssignment(IList<PvdId> cvdIds,
            ImageIdentifier biIdentifier,
            IList<ImageIdentifier> addedLayerIdentifiers,
            IList<ImageIdentifier> removedLayerIdentifiers, 
            bool downloadOnly);

        /// <summary>
        /// Takes CvdIdDomainInfoPair items, the same pair type used by UpdateAppLayers and
        /// AssignBaseAndAppLayers, together with a base image and a list of app layer identifiers.
        /// </summary>
        IList<AssignmentCompatibilityValidationResult> ValidateMigration(IList<CvdIdDomainInfoPair> migrationPairs,
            ImageIdentifier biIdentifier,
            IList<ImageIdentifier> appLayerIdentifiers);

        IList<AssignmentCompatibilityValidationResult> ValidateBiEnforcement(IList<PvdId> pvds);


        /// <summary>
        /// Unlike the PvdId-based validators above, this one is keyed by ContainerId and takes a
        /// single layer list rather than added and removed lists.
        /// </summary>
        IList<AssignmentCompatibilityValidationResult> ValidateBiAssignmentForDevice(
            IList<ContainerId> containerIds,
            ImageIdentifier biIdentifier, IList<ImageIdentifier> layerIdentifiers);

        IList<AssignmentCompatibilityValidationResult> ValidateSetDriverLibrary(IList<PvdId> pvds);

        /// <summary>
        /// Single-target validators from here to ValidateRevert return
        /// AssignmentAndDriveCompatibilityValidationResult. The list-based validators above return
        /// IList&lt;AssignmentCompatibilityValidationResult&gt;.
        /// </summary>
        AssignmentAndDriveCompatibilityValidationResult ValidateCreateReferenceCvdFromBi(ContainerId containerId, ImageIdentifier baseImageIdentifier);
        AssignmentAndDriveCompatibilityValidationResult ValidateRebase(ContainerId containerId, PvdId pvdId, ImageIdentifier biIdentifier,
            IList<ImageIdentifier> addedAppLayers, IList<ImageIdentifier> removedAppLayers, DomainInfo domainInfo);
        AssignmentAndDriveCompatibilityValidationResult ValidateRestore(ContainerId containerId);
        AssignmentAndDriveCompatibilityValidationResult ValidateBiLessRebase(ContainerId containerId, PvdId pvdId, DomainInfo domainInfo);
        AssignmentAndDriveCompatibilityValidationResult ValidateBiLessRebaseUOnly(ContainerId containerId, PvdId pvdId, DomainInfo domainInfo);
        /// <summary>
        /// ValidateRevert takes a ContainerId with archiveInfo first, while RevertCvd takes a PvdId
        /// with archiveInfo second. Both end with domainInfo and systemOnly, so arguments must be
        /// reordered between the two calls.
        /// </summary>
        AssignmentAndDriveCompatibilityValidationResult ValidateRevert(ExtendedArchiveInfo archiveInfo, ContainerId containerId, DomainInfo domainInfo, bool systemOnly);
        /// <summary>
        /// Returns a single AssignmentCompatibilityValidationResult, not the drive-compatibility
        /// variant used by the neighboring single-target validators.
        /// </summary>
        AssignmentCompatibilityValidationResult ValidateCaptureLayer(ContainerId containerId,LayerType layerType);
        Pvd GetCvdInfo(PvdId pvdId, bool isReference);
        Alarm GetAlarmInfo(AlarmId alarmId);
        Container GetContainer(ContainerId containerId);
        /// <summary>
        /// NextContainers and GetContainersPageOf both require a ContainerType, which ties each
        /// page to one container type. GetContainers by ids takes no type.
        /// </summary>
        IQueryPage<Container> NextContainers(ContainerType type, PageProperties pageProperties);
        IQueryPage<Container> GetContainersPageOf(ContainerType type, PageProperties pageProperties, ContainerId containerId);
        IList<Container> GetContainers(IList<ContainerId> containerIds);
        IQueryPage<Event> NextEvents(PageProperties pageProperties);
        IList<Event> GetEvents(IList<EventId> eventIds);
        IQueryPage<DataTransaction> NextTransactions(PageProperties pageProperties);
        IQueryPage<QueryProjectionsResult> GetTransactionProjections(PageProperties pageProperties);
        IQueryPage<QueryProjectionsResult> GetSubTransactionProjections(PageProperties pageProperties);
        IQueryPage<QueryProjectionsResult> GetAssignmentProjections(PageProperties pageProperties);
        /// <summary>
        /// hoursBack is a plain int, so the type allows zero or negative values. Any range rule has
        /// to come from the implementation.
        /// </summary>
        IQueryPage<QueryProjectionsResult> GetDisconnectInfo(PageProperties pageProperties, int hoursBack);
        IQueryPage<QueryProjectionsResult> GetEventProjections(PageProperties pageProperties);
        IQueryPage<QueryProjectionsResult> GetContainerProjections(PageProperties pageProperties, ContainerType containerType);
        IQueryPage<QueryProjectionsResult> GetCvdProjections(PageProperties pageProperties);
        IList<DataTransaction> GetTransactions(IList<TransactionId> transactionIds);
        IQueryPage<Driver> NextDrivers(PageProperties pageProperties);
        IList<Driver> GetDrivers(IList<DriverId> driverIds);
        IQueryPage<PolicyWithCvdCount> NextPolicies(PageProperties pageProperties);
        IList<PolicyWithCvdCount> GetPolicies(IList<int> policyIds);
        IQueryPage<BiRulesDetails> NextBiRulesDetails(PageProperties pageProperties);
        IList<BiRulesDetails> GetBiRulesDetails(IList<BIRulesId> biRulesIds);
        IQueryPage<Pvd> NextPvds(PageProperties pageProperties);
        IQueryPage<Pvd> NextCvdAppLayers(PageProperties pageProperties);
        IQueryPage<CvdMigrationDownloadStatusView> NextCvdsMigrationDownloadOnlyStatuses(PageProperties pageProperties);
        IQueryPage<Pvd> NextArchivedPvds(PageProperties pageProperties);
        IQueryPage<Pvd> NextCvds(PageProperties pageProperties);
        IQueryPage<Pvd> GetPvdsPageOf(PageProperties pageProperties, PvdId pvdId);
        IQueryPage<Pvd> NextReferencePvds(PageProperties pageProperties);
        IQueryPage<Pvd> NextAllPvds(PageProperties pageProperties);
        /// <summary>
        /// Selects by an int biId, not an ImageIdentifier, together with a LayerStatus and an
        /// isBaseImage flag.
        /// </summary>
        IQueryPage<Pvd> NextBiImageCvds(PageProperties pageProperties, int biId, LayerStatus layerStatus, bool isBaseImage);
        IQueryPage<Pvd> GetReferencePvdsPageOf(PageProperties pageProperties, PvdId pvdId);
        IQueryPage<Pvd> GetAllPvdsPageOf(PageProperties pageProperties, PvdId pvdId);
        IList<Pvd> GetPvds(IList<PvdId> pvdIds);
        /// <summary>
        /// GetReferencePvds and GetAllPvds return IQueryResult, whereas GetPvds returns IList for
        /// the same kind of PvdId list.
        /// </summary>
        IQueryResult<Pvd> GetReferencePvds(IList<PvdId> pvdIds);
        IQueryResult<Pvd> GetAllPvds(IList<PvdId> pvdIds);
        /// <summary>
        /// Three independent bool flags shape the history result: steady-state transactions, debug
        /// events and reference CVDs.
        /// </summary>
        IList<CvdHistoryEvent> GetPvdHistory(PvdId pvdId, bool includeSteadyStateTransactions, bool includeDebugEvents, bool isReference);
        IQueryPage<BaseImageWithCvdCount> NextBIs(PageProperties pageProperties);
        IList<BaseImageWithCvdCount> GetBIs(IList<int> biids);
        /// <summary>
        /// Group paging is scoped by a RoleId as well as PageProperties, while GetGroups by ids
        /// takes no role.
        /// </summary>
        IQueryPage<DomainGroup> NextGroups(RoleId role, PageProperties pageProperties);
        IList<DomainGroup> GetGroups(IList<GroupId> groupIds);
        IQueryPage<Task> NextTasks(PageProperties pageProperties);
        IList<Task> GetTasks(IList<TaskId> taskIds);
        IList<AppCaptureTaskInfo> GetAppCaptureTasks(IList<TaskId> taskIds);
        /// <summary>
        /// Overloaded on byte[] versus string, so a bare null argument is ambiguous.
        /// GetLicenseContent and GetSerialContent use separate names for the same two input forms,
        /// as do UpdateRvmLicense and UpdateRvmLicenseSerial.
        /// </summary>
        LicenseInfo UpdateLicense(byte[] payload);
        LicenseInfo UpdateLicense(string serial);
        void SetFactoryPolicy(DesktopPolicy desktopPolicy);
        PolicyIdentifier AddPolicy(DesktopPolicy desktopPolicy, string name, string description);
        void UpdatePolicyInfo(PolicyIdentifier policyIdentifier, string policyName, string description);
        PolicyIdentifier UpdatePolicy(PolicyIdentifier policyIdentifier, DesktopPolicy desktopPolicy);
        BIRulesId AddBiRules(BiRules biRules, string name, string description);
        void UpdateBiRulesInfo(BIRulesId biRulesId, string name, string description);
        void SetAsDefaultRules(BIRulesId biRulesId);
        void RemoveBiRules(IList<BIRulesId> biRulesIds);
        Task TestBiRulesDraft(BIRulesId biRulesId, PvdId pvdId, ImageIdentifier baseId, IList<ImageIdentifier> layerIds);
        /// <summary>
        /// The upload methods here take a raw byte payload and return bool, except the policy and
        /// license members that return typed results.
        /// </summary>
        bool AddStaticMinimalSet(byte[] payload);
        byte[] GetStaticMinimalSetContent();
        void RemoveStaticMinimalSet();
        bool AddDesktopInstaller(byte[] payload);
        byte[] GetDesktopInstaller();
        bool AddCommonFilesList(byte[] payload);
        void AssignPolicy(IList<PvdId> pvdIds, PolicyIdentifier policyIdentifier);
        void AssignPolicyToReference(IList<PvdId> pvdIds, PolicyIdentifier policyIdentifier);
        PolicyWithCvdCount GetPolicyInfo(PolicyIdentifier policyIdentifier);
        DesktopPolicy GetPolicyContent(PolicyIdentifier policyIdentifier);
        IList<DesktopPolicy> GetAllPolicyContent();
        BiRules GetBiRulesContent(BIRulesId biRulesId);
        LicenseInfo GetLicenseContent(byte[] data);
        LicenseInfo GetSerialContent(string serial);
        LicenseInfo GetLicenseInfo();
        IList<BaseImageInfo> ListHighestVersionLayerPerBiidUsingUpgradeCodesFromDevice(ContainerId deviceId);
        void RemovePolicies(IList<PolicyIdentifier> policyIdentifiers);
        string GetNetworkSavingsReport();
        string GetCommonServerConfig();
        string GetBandwidthLimitingConfig();
        /// <summary>
        /// loadPermissions lets a caller ask for roles with or without their permissions through
        /// the same method.
        /// </summary>
        IList<Role> ListRoles(bool loadPermissions);
        RoleId AddRole(string name, string description);
        bool RemoveRole(RoleId roleId);
        void UpdateRoleInfo(RoleId roleId, string name, string description);
        /// <summary>
        /// PermissionsListInfo resolves through the alias at the top of the file to
        /// Ralsalia.Management.Common. If another imported namespace also declares a type with that
        /// name, this and GetPermissions still compile instead of becoming ambiguous.
        /// </summary>
        bool SetRolePermissions(RoleId roleId, PermissionsListInfo permissions);
        GroupId AddGroup(string name, RoleId roleId);
        bool RemoveGroups(IList<GroupId> groupIds);
        /// <summary>
        /// Both removal methods return a list of Task, so the result can carry several tasks for
        /// one request.
        /// </summary>
        IList<Task> RemoveCvds(IList<PvdId> pvdIds);
        IList<Task> RemoveReferenceCvds(IList<PvdId> pvdIds);
        void AckEvents(IList<EventId> ids, bool ack);
        DashBoardInfo DashboardStats();
        void SetLogLevel(string level);
        void UpdateLogParameters();
        void DumpServerInfo(string dumpArgs);
        /// <summary>
        /// The SSL settings for one server id are given as separate scalar arguments: a flag, a
        /// bind port and two certificate lookup strings.
        /// </summary>
        void SetSslParameters(int serverId, bool useSslTransport, int serverBindPort, string findCertificateBySubjectName, string findCertificateByIssuerName);
        ContainerCharacteristics GetContainerCharacteristics(ContainerId containerId);
        AgentInformation GetContainerAgentInfo(ContainerId containerId);
        /// <summary>
        /// Collections carry a FilterExpression as well as name and description.
        /// UpdateCollectionInfo takes all three, so the filter is passed again on each info update.
        /// </summary>
        CollectionId AddCollection(string name, string description, FilterExpression filter);
        void UpdateCollectionInfo(CollectionId id, string name, string description, FilterExpression filterExpression);
        bool RemoveCollection(CollectionId collectionId);
        void AddCvdsToCollection(CollectionId collectionId, IList<PvdId> pvdIds);
        void RemoveCvdsFromCollection(CollectionId collectionId, IList<PvdId> pvdIds);
        IList<Collection> ListAllCollections();
        IQueryPage<CollectionWithCvdCount> NextCollections(PageProperties pageProperties);
        IQueryPage<CollectionWithCount> NextCollectionsWithCount(PageProperties pageProperties);
        IList<CollectionWithCvdCount> GetCollections(IList<CollectionId> ids);
        IList<CollectionWithCount> GetCollectionsWithCount(IList<CollectionId> ids);
        /// <summary>
        /// biId is a nullable int, so the signature allows null as well as a concrete id.
        /// licenseKeys travels with the capture request.
        /// </summary>
        Task CaptureLayer(PvdId pvdId, int? biId, string name, string description, ImageVersion version, LayerType layerType, IList<LicenseKey> licenseKeys);
        BaseImage GetBaseImage(string name, ImageVersion version);
        IQueryPage<Pvd> NextCollectionCvds(CollectionId collectionId, PageProperties pageProperties);
        int CountCollectionElements(CollectionId collectionId);
        IList<CollectionWithCvdCount> ListCvdStaticCollections(PvdId cvdId);
        void AssignCollectionPolicy(CollectionId collectionId, PolicyIdentifier policyIdentifier);
        IQueryPage<AuditEvent> NextAuditEvents(PageProperties pageProperties);
        /// <summary>
        /// Audit events are fetched by plain long ids, unlike events, which use EventId.
        /// </summary>
        IList<AuditEvent> GetAuditEvents(IList<long> ids);
        void AllowNetworkOperations(IList<ContainerId> containerIds, bool allow);
        void DeleteEvents(IList<EventId> ids);
        void DeleteEventsByFilter(FilterExpression filters);
        string GetEventException(EventId id);
        void UpgradePolicy(PolicyIdentifier policyIdentifier);
        void UpgradePolicyIncludeReference(PolicyIdentifier policyIdentifier);
        /// <summary>
        /// maxVersion is an ImageVersion paired with an int image id. GetPolicyVersions follows the
        /// same shape for policies.
        /// </summary>
        IList<BaseImageWithCvdCount> GetBiVersions(int biId, ImageVersion maxVersion);
        MiniServerStatus GetServerStatus();
        WorkTasks GetRunningCvdTask(PvdId pvdId);
        IList<PolicyWithCvdCount> GetPolicyVersions(int policyId, ImageVersion maxVersion);
        ImageVersion GetLatestPolicyVersion(int policyId);
        /// <summary>
        /// resetUploadCounter is an explicit bool with no default on both wakeup methods, one
        /// taking container ids and one taking collection ids.
        /// </summary>
        void WakeupContainers(IList<ContainerId> containerIds, bool resetUploadCounter);
        void RebuildLocalCache(IList<ContainerId> containerIds);
        void WakeupCollection(IList<CollectionId> collectionIds, bool resetUploadCounter);
        /// <summary>
        /// The only NextX method here that returns IList rather than IQueryPage. It also takes the
        /// aggregated TransactionId ahead of PageProperties.
        /// </summary>
        IList<SubTransaction> NextSubTransactions(TransactionId aggregated, PageProperties pageProperties);
        IList<SubTransaction> ListPvdSubTransactions(PvdId pvdId);
        PermissionsListInfo GetPermissions();
        /// <summary>
        /// Takes a second list, blocked, besides the target PvdIds, and carries mCleanup and
        /// isReference flags.
        /// </summary>
        Task EnforceAllLayers(IList<PvdId> pvdIds, IList<PvdId> blocked, bool mCleanup, bool isReference);
        Version GetServerVersion();
        MachineInventory GetCvdMachineInventory(PvdId pvdId);
        MachineInventory GetBiMachineInventory(ImageIdentifier biId);
        /// <summary>
        /// Inventory and diff reports come back as raw byte arrays. The encoding is not stated by
        /// the signature.
        /// </summary>
        byte[] CvdProgramFileInventoryReport(IList<PvdId> cvdIds, IList<CollectionId> collectionIds);
        /// <summary>
        /// The plain flag on ProgramFileCvdDiff selects a variant inside one method, whereas the BI
        /// diff uses two separate methods, ProgramFileBiDiff and PlainProgramFileBiDiff.
        /// </summary>
        byte[] ProgramFileCvdDiff(ImageIdentifier biId, IList<ImageIdentifier> addedAppLayers,
            IList<ImageIdentifier> removedAppLayers, IList<PvdId> cvdIds, IList<CollectionId> collectionIds, bool enforce, bool mCleanup, bool plain);
        byte[] ProgramFileDeviceDiff(ImageIdentifier biId, IList<ImageIdentifier> addedAppLayers,
            IList<ImageIdentifier> removedAppLayers, IList<ContainerId> deviceIds);
        byte[] ProgramFileBiDiff(ImageIdentifier biId, IList<ImageIdentifier> biIds);
        byte[] PlainProgramFileBiDiff(ImageIdentifier biId, IList<ImageIdentifier> biIds);
        IList<ExtendedArchiveInfo> GetCvdArchives(PvdId pvdId);
        /// <summary>
        /// Returns a Task for reverting one CVD to the given archive. ValidateRevert is the
        /// matching check, with a different argument order.
        /// </summary>
        Task RevertCvd(PvdId pvdId, ExtendedArchiveInfo archiveInfo, DomainInfo domainInfo, bool systemOnly);
        DesktopPolicy GetFactoryPolicyContent();
        int CountBaseImagePvds(int baseImageId);
        IList<BaseImageWithCvdCount> GetBiVersionsByName(string name);
        bool ChangeCollections(PvdId pvdId, IList<CollectionId> removeFrom, IList<CollectionId> addTo);
        void CancelPendingLayers(IList<PvdId> pvdIdList);
        IQueryPage<Assignment> NextAssignments(PageProperties pageProperties);
        IQueryPage<Assignment> NextCollectionAssignments(PageProperties pageProperties, int collectionId);
        IQueryPage<Assignment> GetAssignmentsPageOf(PageProperties pageProperties, long id);
        IQueryResult<Assignment> GetAssignments(IList<long> assignmentIds);
        string GetConfigParam(string key);
        /// <summary>
        /// GetConfigParams and GetConfigParamsByGroup return a concrete Dictionary&lt;string,
        /// string&gt;. SetConfigParams takes the same type and returns any ValidationProblem found,
        /// so a read, edit and write cycle uses one type throughout.
        /// </summary>
        Dictionary<string, string> GetConfigParams();
        Dictionary<string, string> GetConfigParamsByGroup(string group);

        IList<ValidationProblem> SetConfigParams(Dictionary<string, string> configParams);

        void EnableBranchReflector(IList<ContainerId> containerIds, bool proxy);
        void PauseBranchReflector(IList<ContainerId> containerIds, bool paused);
        /// <summary>
        /// subnets is a string array, the same type that GetBranchReflectorSubnets returns, so
        /// values read there can be passed back here.
        /// </summary>
        void ConfigureBranchReflector(ContainerId containerId, int maxConnections, int cacheSizeInGb, string[] subnets, string cacheDrive);
        IQueryPage<ServerNode> NextServers(PageProperties pageProperties);
        IQueryPage<GatewayServerNode> NextGatewayServers(PageProperties pageProperties);
        IQueryPage<VolumeWithCvdCount> NextVolumes(PageProperties pageProperties);
        IList<ServerNode> GetServers(IList<long> ids);
        IList<GatewayServerNode> GetGatewayServers(IList<long> ids);
        IList<VolumeWithCvdCount> GetVolumes(IList<int> ids);
        void SetMaxConnections(int id, int connections);
        /// <summary>
        /// The mounter and the two serializers are passed on each call rather than held by the
        /// interface. validateEmptyPath is a caller-chosen flag with no default.
        /// </summary>
        void AddVolume(string name, string path, string description, IVolumeMounter volumeMounter,
            IVolumeTableSerializer volumeTableSerializer,
            IVolumeIdSerializer volumeIdSerializer, bool validateEmptyPath);
        void UpdateVolumeInfo(int id, string name, string path, string description);

        void MountVolumes(IList<int> volumeIds);
        void SetVolumeUserState(IList<int> volumeIds, VolumeUserState newState);
        /// <summary>
        /// ForceRemoveVolume and RemoveVolumes both take an IVolumeMounter argument.
        /// ValidateForceRemoveVolume takes only the volume id and returns a list of problems.
        /// </summary>
        Task ForceRemoveVolume(int volumeId, IVolumeMounter mounter);
        /// <summary>
        /// force defaults to false for callers using this interface, matching the
        /// optional-parameter rule noted on DeviceProvisioning.
        /// </summary>
        void UnmountVolumes(IList<int> volumeIds, bool force = false);
        void StartStopServer(IList<int> ids, bool start);
        void RemoveServers(IList<int> serverIds);
        void RemoveGatewayServers(IList<int> gatewayServerIds);
        void UpdateGatewayStatus(GatewayServerNode node);
        IList<WorkQueueEntity> ListWorkQueue();
        AdData ListAdData();
        IList<AdGroup> ListDeviceAdGroups(ContainerId containerId);
        IList<Task> RemoveVolumes(IList<int> ids, IVolumeMounter volumeMounter);
        Task MoveCvdVolume(IList<PvdId> pvdIds, int volId);
        Task ArchiveCvd(IList<PvdId> cvdIds);
        Task ArchiveReferenceCvd(IList<PvdId> cvdIds);
        /// <summary>
        /// cvdId is an out parameter, so an implementation must assign it before returning
        /// normally, and the caller receives the new id alongside the returned Task.
        /// </summary>
        Task CreateReferenceCvdFromBi(ImageIdentifier baseImageIdentifier,
                                                                              ContainerId containerId, PolicyIdentifier policyIdentifier, out PvdId cvdId);
        void AllowCollectionNetworkOperations(IList<CollectionId> collectionIds, bool allow);
        void RestartContainers(IList<ContainerId> containerIds);
        void RestartCollection(IList<CollectionId> collectionIds);
        IQueryPage<Report> NextReports(PageProperties pageProperties);
        IQueryResult<Report> GetReports(IList<ReportId> reportIds);
        ReportId GenerateServerStorageReport(string name, IList<int> volumeIds);
        byte[] GetReportContent(ReportId reportId, ReportFormat reportFormat);
        ReportData GetReportData(ReportId reportId);
        ReportId GenerateDeviceHardwareReport(string name, IList<PvdId> pvdIds, IList<CollectionId> collectionIds);
        ReportId GenerateModuleReport(string name, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers, IList<PvdId> pvdIds, IList<CollectionId> collectionIds);

        void DeleteReports(IList<ReportId> reportsId);
        ReportId GenerateProgramFileCvdDiffReport(string reportName, ImageIdentifier biId, IList<ImageIdentifier> addedLayerIdentifiers,
                                                                     IList<ImageIdentifier> removedLayerIdentifiers, IList<PvdId> cvdIds, IList<CollectionId> collectionIds);

        /// <summary>
        /// GenerateCvdIntegrityReport returns a ReportId, while GenerateWebCvdIntegrityReport takes
        /// the same three arguments and returns a ScheduleResult.
        /// </summary>
        ReportId GenerateCvdIntegrityReport(string reportName, PvdId cvdId, CvdIntegrityMode integrityMode);
        ScheduleResult GenerateWebCvdIntegrityReport(string reportName, PvdId cvdId, CvdIntegrityMode integrityMode);
        ReportId GenerateLayerIntegrityReport(string reportName, ImageIdentifier layerId, int volumeId);
        ReportId GenerateSystemReportFromTemplate(string reportName, Guid templateGuid);
        /// <summary>
        /// Returns a string for the given CVD. FinishCvdFixMode takes the same PvdId plus a flag
        /// and two signature lists.
        /// </summary>
        string PrepareForCvdFixMode(PvdId cvdId);
        /// <summary>
        /// Signature is written with its full namespace here and in FinishLayerFixMode because
        /// Ralsalia.Common.Signatures is not among this file's using directives.
        /// </summary>
        void FinishCvdFixMode(PvdId cvdId, bool leaveCvdManuallySuspended, IList<Ralsalia.Common.Signatures.Signature> dataSignatures, IList<Ralsalia.Common.Signatures.Signature> metaSignatures);
        void FinishLayerFixMode(ImageIdentifier imageIdentifier, IList<Ralsalia.Common.Signatures.Signature> dataSignatures, IList<Ralsalia.Common.Signatures.Signature> metaSignatures);
        void UpdateCvdComment(PvdId cvdId, string comment);
        Task CollectSysReports(IList<ContainerId> containerIds, SysreportCollectionInfo sysreportCollectionInfo);
        Task ImportDrivers(string path, FolderId folderId, bool structure);
        void ValidateFolderName(string name, FolderId parentId);
        FolderId AddFolder(string name, FolderId parentId);
        bool RemoveFolder(FolderId id);
        void RenameFolder(FolderId id, string name);
        IList<Folder> ListAllFolders();
        IList<Folder> ListProfileFolders(ProfileId profileId);
        void AddDriversToFolder(FolderId id, IList<DriverId> drivers);
        void RemoveDriversFromFolder(FolderId id, IList<DriverId> drivers);
        /// <summary>
        /// Overloads NextDrivers with a leading FolderId, so paging can be scoped to one folder.
        /// </summary>
        IQueryPage<Driver> NextDrivers(FolderId folderId, PageProperties pageProperties);
        void DeleteDrivers(IList<DriverId> ids);
        IQueryPage<Profile> NextProfiles(PageProperties pageProperties);
        IQueryResult<Profile> GetProfiles(IList<ProfileId> ids);
        ProfileId AddProfile(string name, string description, FilterExpression filterExpression, IList<FolderId> folderIds);
        void UpdateProfileInfo(ProfileId profileId, string name, string description);
        void UpdateProfileFolders(ProfileId profileId, IList<FolderId> folderIds);
        void UpdateProfileFilter(ProfileId profileId, FilterExpression filterExpression);
        void RemoveProfiles(IList<ProfileId> profileIds);
        void RemoveProfileByName(string porfileName);
        void CancelTasks(IList<TaskId> taskIds);
        void PauseTasks(IList<TaskId> taskIds);
        void ResumeTasks(IList<TaskId> taskIds);
        Task MoveServiceFiles(int volumeId);
        void CancelLayerAssignments(IList<long> assignmentIds);
        ContainerDriverInfo GetContainerProfileInfo(ContainerId id);
        IQueryPage<Pvd> NextBiPreviousVersionCvds(ImageIdentifier baseImageIdentifier, PageProperties pageProperties);
        IQueryPage<Pvd> NextBiPreviousVersionReferenceCvds(ImageIdentifier baseImageIdentifier, PageProperties pageProperties);
        void SetDriverEnabled(IList<DriverId> list, bool enabled);
        void SetDriverLibrary(IList<PvdId> pvdIds, bool isReference);
        /// <summary>
        /// The collection-level validators return one CollectionsAssignmentValidationResut for the
        /// whole set of collections rather than a list of per-CVD results.
        /// </summary>
        CollectionsAssignmentValidationResut ValidateSetCollectionDriverLibrary(IList<CollectionId> collectionIds);
        CollectionsAssignmentValidationResut ValidateEnforceAllCollectionLayers(IList<CollectionId> collectionIds);
        CollectionsAssignmentValidationResut ValidateCollectionBiAssignment(IList<CollectionId> collectionIds,
            ImageIdentifier biIdentifier,
            IList<ImageIdentifier> addedLayerIdentifiers,
            IList<ImageIdentifier> removedLayerIdentifiers, bool downloadOnly);
        CollectionsAssignmentValidationResut ValidateCollectionMigration(IList<CollectionId> collectionIds, DomainInfo domainInfo,
            ImageIdentifier biIdentifier,
            IList<ImageIdentifier> appLayerIdentifiers);
        void AllowWebAccess(IList<PvdId> pvdIds, bool isAllowed);
        Task ApplyLayerDownloadTask(TaskId taskId, bool onlyCompleted);
        IList<CvdUserBinding> ListCvdUsers(PvdId cvdId);
        void UpdateCvdUser(PvdId cvdId, CvdUserBinding updatedBinding);
        /// <summary>
        /// The USMT import members share int handles: UsmtStartImport returns an int and the other
        /// calls take sessionId. UsmtOpenFile returns an int and UsmtTransferFileData takes fileId.
        /// Both data-carrying calls take an isLast flag. The interface does not enforce any call
        /// order.
        /// </summary>
        int UsmtStartImport();
        int UsmtOpenFile(int sessionId, string path, byte[] data, bool isLast);
        void UsmtTransferFileData(int sessionId, int fileId, byte[] data, bool isLast);
        void UsmtFinishImport(int sessionId);
        void UsmtCancelImport(int sessionId);
        UsmtInfo GetUsmtInfo(OSVersion osVersion);
        string GetUsmtFolderPath(OSVersion osVersion);
        IList<ValidationProblem> ValidateDomainCredentials(string user, string password);
        IList<LicenseKey> GetBiLicenseKeys(ImageIdentifier biIdentifier);
        void SetBiLicenseKeys(ImageIdentifier biIdentifier, IList<LicenseKey> changedKeys);
        Task ApplyMigrationAssignment(IList<long> ids, bool onlyCompleted);
        Task ApplyProvisioningAssignment(IList<long> ids, bool onlyCompleted);
        IList<Task> ApplyLayerDownloadAssignment(IList<long> ids, bool onlyCompleted);
        string[] GetBranchReflectorSubnets(ContainerId containerId);
        IList<ContainerInfo> GetPotentialBranchReflectors(ContainerId deviceId);
        IList<ValidationProblem> ValidateForceRemoveVolume(int volumeId);
        IList<AssignmentCompatibilityValidationResult> ValidateBiProvisioining(IList<ContainerId> containerIds, ImageIdentifier biIdentifier, DomainInfo domainInfo);
        IList<AssignmentCompatibilityValidationResult> ValidateBiProvisioining(IList<ContainerId> containerIds, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers, DomainInfo domainInfo);
        IList<AssignmentCompatibilityValidationResult> ValidateBiProvisioining(IList<ContainerIdDomainInfoPair> devPairs, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers);
        IList<AssignmentCompatibilityValidationResult> ValidateBiProvisioining(IList<ContainerId> containerIds, LayerGroupId layerGroupId, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers, DomainInfo domainInfo);
        AssignmentAndDriveCompatibilityValidationResult ValidateForceUploadPendingAssignmentDevice(ContainerId deviceId, PvdId cvdId);
        TaskInfo ForceUploadPendingAssignmentDevice(ContainerId deviceId, PvdId cvdId);
        IList<BaseImageInfo> GetCombinedAppLayersList(PvdId cvdId);
        IList<BaseImageInfo> GetAllEligibleAppLayers();
        IList<BaseImageInfo> GetAppLayersForCvds(IList<PvdId> cvdIds);
        /// <summary>
        /// startTime and endTime are separate DateTime values, and nothing in the signature
        /// requires start to precede end.
        /// </summary>
        IList<TimelineInfo> GetTimelineForCvd(PvdId cvdId, DateTime startTime, DateTime endTime);
        /// <summary>
        /// Two int limits cap the number of users and the number of CVDs per user. The type allows
        /// zero or negative values.
        /// </summary>
        IList<UserCvdQuickSearchInfo> HandleWebUserCvdQuickSearch(string userInput, int maxNumOfUsers, int maxNumOfCvdsPerUser);
        AssignmentCompatibilityValidationResult ValidateStartAppLayerCapture(ContainerId deviceId);
        Task StartAppLayerCapture(ContainerId containerId, PolicyIdentifier policyId, int volumeId);
        bool ValidateCvdCouldBeFinalized(PvdId referenceCvd);
        /// <summary>
        /// AddCvdsFromImportedVolume and ImportVolume return a concrete List&lt;EventId&gt;.
        /// </summary>
        List<EventId> AddCvdsFromImportedVolume(Volume volume, PolicyIdentifier uploadPolicyId);
        void ExportVolume(int volumeId);
        List<EventId> ImportVolume(string volumeName, string volumePath, string volumeDesciption, PolicyIdentifier uploadPolicyId);
        TaskInfo CloneLayers(int volumeId, IList<ImageIdentifier> layers);
        /// <summary>
        /// Export and import of system settings each take an ip string and an int port, and return
        /// a TaskInfo.
        /// </summary>
        TaskInfo ExportSystemSettings(string ip, int port);
        TaskInfo ImportSystemSettings(string ip, int port);
        IList<BaseImageAssignedInfo> GetBiAssignedStatus(IList<PvdId> cvdIds);
        IList<BaseImageInfo> GetAppLayersWithAssignStatusForCvds(IList<PvdId> cvdIds);
        IList<BaseImageInfo> GetAppLayersWithAssignStatusForCollections(IList<CollectionId> collectionIds);
        int RegistGatewayServer(GatewayServerNode node);
        /// <summary>
        /// message is an out parameter that must be assigned on normal return, so a caller gets
        /// text alongside the bool result.
        /// </summary>
        bool ConfigureGatewayServer(GatewayServerNode updated, out string message);
        IQueryPage<Alarm> NextAlarms(PageProperties pageProperties);
        IList<Alarm> GetAlarms(IList<AlarmId> alarmIds);
        Alarm GetCvdAlarm(PvdId pvdId);
        /// <summary>
        /// Returns IEnumerable rather than IList, so the type does not promise a count or indexing.
        /// </summary>
        IEnumerable<Pvd> GetProblematicCvds(IList<PvdId> pvdIds);
        IQueryPage<Pvd> GetProblematicCvdsPageOf(PageProperties pageProperties, PvdId cvdId);
        IQueryPage<Pvd> NextProblematicCvds(PageProperties pageProperties);
        void UpdateSubnetBandwidthLimits(IList<SubnetBandwidthLimit> limits);
        IList<SubnetBandwidthLimitInfoWithUsage> GetSubnetBandwidthLimits();
        bool IsCeipInstalled();
        CeipInfo GetCeipInfo();
        bool SetCeip(CeipInfo info);
        /// <summary>
        /// entityId is a nullable long, so a feature record may be made without an entity. Extra
        /// data travels as a string dictionary.
        /// </summary>
        void CeipRecord(string featureName, long? entityId, Dictionary<string, string> info);
       
        IList<WebReportContainer> GetWebReportContainersByType(IList<ReportType> types);
        WebReportContainer GetWebReportContainerById(int id);
        void GetProbHandlerResult(ContainerId deviceId);
        /// <summary>
        /// The result is keyed by int, and each key maps to a list of Report.
        /// </summary>
        IDictionary<int, IList<Report>> GetWebReportInstanceByContainer(IList<int> containerId);
        ReportData GetScheduleReportData(int reportId, ReportType type);
        IQueryPage<WebReportContainer> NextWebReportContainers(PageProperties pageProperties);
        LicenseInfo UpdateRvmLicense(byte[] payload);
        LicenseInfo UpdateRvmLicenseSerial(string serial);
        /// <summary>
        /// Instances are selected by long values.
        /// </summary>
        IList<RvmInstance> GetInstances(IList<long> instancesGuids);
        Stream DownloadReports(IList<long> reportIds);
        StatisticEntityMap GetEntities();
        /// <summary>
        /// GetStatistics is overloaded on an optional DateTime. PruneStatistics takes a DateTime
        /// and returns a string.
        /// </summary>
        StatisticsCollectorWrapper GetStatistics(int pageSize);
        StatisticsCollectorWrapper GetStatistics(int pageSize, DateTime timeStamp);
        string PruneStatistics(DateTime timeStamp);
        ActiveDirectoryEntity GetActiveDirectoryUserByUsername(string username);
        void DumpQueuesContents();
        IList<LicenseKey> GetLicenseKeysFromCharacteristicsIfExist(ContainerId containerId, ImageIdentifier previousBiVersion);
        IList<BaseImageInfo> GetUpdateCandidateAppLayersForDevice(ContainerId deviceId);
        Task CollectServerSysReport(int serverId, SysreportCollectionInfo sysreportCollectionInfo);
        IList<Folder> ListFolders(FolderId folderId);
        Task ImportVirtualDisk(string virtualDiskPath, string appLayerName, int volumeId, string[] licenseKeys);
        /// <summary>
        /// Pages of CombinedMgmtNode, the same element type as GetAllCombinedMgmtNodes, whereas
        /// GetAllMongoServerNodes returns MongoServerNode.
        /// </summary>
        IQueryPage<CombinedMgmtNode> NextMongoServerNodes(PageProperties pageProperties);
        IList<CombinedMgmtNode> GetAllCombinedMgmtNodes();
        IList<MongoServerNode> GetAllMongoServerNodes();
        IEnumerable<ServerNode> GetAllManagementServers();
        IQueryPage<LayerGroupWithBaseLayer> NextLayerGroups(PageProperties pageProperties);
        /// <summary>
        /// GetLayerGroup turns byte content into a list of LayerGroup, and ImportLayerGroups takes
        /// and returns the same list type, so the first can feed the second.
        /// </summary>
        IList<LayerGroup> ImportLayerGroups(IList<LayerGroup> groups);
        IList<LayerGroup> GetLayerGroup(byte[] content);
        /// <summary>
        /// Overloaded on IList&lt;PvdId&gt; versus IList&lt;TaskId&gt; with different return types,
        /// int and ApplyLayersTaskData. A bare null argument is ambiguous between them.
        /// </summary>
        int GetNumberOfCvdsWithOngoingAssignmentsCount(IList<PvdId> cvdIds);
        ApplyLayersTaskData GetNumberOfCvdsWithOngoingAssignmentsCount(IList<TaskId> taskIds);
        /// <summary>
        /// User preferences are plain string key and value pairs, read and written one key at a
        /// time.
        /// </summary>
        string GetUserPreferenceParam(string key);
        void SetUserPreferenceParam(string key, string value);
        string ManagementHighAvailabilityWarningMessage();
        void MoveSis2Data(int serverId, string newVolume);
    }

   
}
