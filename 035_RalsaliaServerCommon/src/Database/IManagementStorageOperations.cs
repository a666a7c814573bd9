/*
 * Declares the storage contract that management-server code uses to read and change its persisted
 * data over NHibernate. It covers policies, base images and layers, Cvd records, containers,
 * collections, tasks, assignments, events, roles, volumes, drivers, folders, profiles, licenses,
 * configuration values and Mongo server nodes. Most members take the caller's ISession as their
 * first argument, so one session can be shared across several calls. Lookups come in two forms:
 * some return finished lists or counts, and others return an ICriteria or IQueryResult that the
 * caller refines or executes. Many operations are overloaded in pairs, one taking identifiers and
 * one taking entities the caller has already loaded.
 */
using System;
using System.Collections.Generic;
using NHibernate;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Database.DataTypes;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Management.Server.Services;
using Ralsalia.Server.Common.StatisticsInfrastructure;
using Ralsalia.Server.Common.Stores;

namespace Ralsalia.Server.Common.Database
{
    /// <summary>
    /// Exposes only methods, with no properties or events, so any state an implementation keeps is
    /// invisible through this contract. A few members take no ISession at all and work only on the
    /// objects passed to them.
    /// </summary>
    public interface IManagementStorageOperations
    {
        /// <summary>
        /// The identifier overload resolves the Pvd and policy from ids and takes a flag deciding
        /// whether obsolete policy versions count. The overload below applies one already-loaded
        /// Policy to a whole list of Pvd entities.
        /// </summary>
        void SetPolicy(ISession session, PvdId pvdId, PolicyIdentifier policyIdentifier, bool includeObsulete);
        void SetPolicy(ISession session, IList<Pvd> pvds, Policy policy);
        IList<Policy> GetPolicies(ISession session);
        /// <summary>
        /// Restricts the result to the given identifiers, whereas the overload above takes no
        /// filter.
        /// </summary>
        IList<Policy> GetPolicies(ISession session, IList<PolicyIdentifier> policyIdentifiers);
        ImageVersion GetFactoryPolicyVersion(ISession session);
        Container GetContainer(ISession session, ContainerId containerId);
        /// <summary>
        /// The batch form of GetContainer: it accepts a list of ContainerId values and returns a
        /// list, so callers need not loop over single lookups.
        /// </summary>
        IList<Container> GetContainersWithCvds(ISession session, IList<ContainerId> containerIds);
        ContainerCharacteristics GetContainerCharacteristics(ISession session, ContainerId containerId);
        AgentInformation GetContainerAgentInfo(ISession session, ContainerId containerId);

        /// <summary>
        /// Both overloads return an int count and differ only in whether the policy is named by
        /// identifier or passed as a loaded entity.
        /// </summary>
        int CountPolicyCvds(ISession session, PolicyIdentifier policyIdentifier);
        int CountPolicyCvds(ISession session, Policy policy);
        int CountBiCvds(ISession session, BaseImage baseImage);
        int CountBiPendingCvds(ISession session, BaseImage baseImage);

        /// <summary>
        /// Also returns the created Pvd, so the caller can go on using it in the same session
        /// without reloading it.
        /// </summary>
        Pvd CreateCvd(ISession session, Policy policy, Container container, bool isReferenceCvd, ActionFlags actionFlags, Volume volume);
        /// <summary>
        /// Extends CreateCvd with a base image, its layers and a Task, and adds a waitForBiClone
        /// flag that the simpler overload lacks.
        /// </summary>
        Pvd CreateCvdWithBiAndLayers(ISession session, BaseImage baseImage, IList<BaseImage> layers, Policy policy, bool isReferenceCvd, ActionFlags actionFlags, Volume volume, Task task, Container container, bool waitForBiClone);
        /// <summary>
        /// These List…Filtered members return an NHibernate ICriteria instead of results. Nothing
        /// runs until the caller executes it, so restrictions, ordering and paging can be added
        /// first. The criteria is bound to the session passed in and must be executed while that
        /// session is open.
        /// </summary>
        ICriteria ListCvdsFiltered(ISession session);
        ICriteria ListCvdsFilteredWithUserProfiles(ISession session);
        ICriteria ListCvdsFilteredIncludingArchive(ISession session);
        ICriteria ListCollectionCvdsFiltered(ISession session, CollectionId collectionId);
        /// <summary>
        /// Two overloads share this name: this one narrows to a biId as well as a LayerStatus, and
        /// the one below filters by LayerStatus alone.
        /// </summary>
        ICriteria ListCvdsFilteredWithAppLayer(ISession session, int biId, LayerStatus layerStatus);
        ICriteria ListCvdsFilteredWithAppLayer(ISession session, LayerStatus layerStatus);
        ICriteria ListCvdsFilteredWithBaseLayer(ISession session, int biId, LayerStatus layerStatus);
        ICriteria ListRvmInstancesFiltered(ISession session);
        /// <summary>
        /// Takes the license keys alongside the BaseImage and returns a BaseImage, so callers
        /// should use the returned object.
        /// </summary>
        BaseImage AddBaseImage(ISession session, BaseImage bi, IList<LicenseKey> licenseKeys);
        void UpdateBaseImageInfoForAllVersions(ISession session, ImageIdentifier biIdentifier, string name, string description);
        /// <summary>
        /// Returns an int id for a base image; callers should not derive one themselves.
        /// </summary>
        int GetNextBaseImageId(ISession session);

        /// <summary>
        /// This overload takes the factory version as an ImageVersion. The next one takes it as an
        /// int and adds an explicit creation date, a noUploads flag and major and minor numbers.
        /// Both carry image and mergedImage as raw byte arrays.
        /// </summary>
        PolicyIdentifier AddPolicy(ISession session, string name, string description, string path, ImageVersion factoryVersion, byte[] image, byte[] mergedImage);
        PolicyIdentifier AddPolicy(ISession session, string name, string description, string path, int factoryVersion, System.DateTime creationDate, bool noUploads, byte[] image, byte[] mergedImage, int major, int minor);
        /// <summary>
        /// Returns a new PolicyIdentifier rather than modifying the one passed in. Callers that go
        /// on working with the new version must use the returned value.
        /// </summary>
        PolicyIdentifier CreateNewPolicyVersion(ISession session, PolicyIdentifier policyIdentifier, string path, bool noUploads, byte[] image, byte[] mergedImage);
        void RemovePolicy(ISession session, PolicyIdentifier policyIdentifier);

        GroupId AddGroup(ISession session, DomainGroup domainGroup);
        /// <summary>
        /// Returns a bool instead of throwing, so callers need to check it to learn the outcome.
        /// </summary>
        bool RemoveGroup(ISession session, IList<GroupId> groupIds);

        /// <summary>
        /// One method serves both directions: the ack flag chooses the state applied to every
        /// listed event.
        /// </summary>
        void AckEvents(ISession session, IList<EventId> eventIds, bool ack);
        Container ForceUpload(ISession session, ContainerId containerId);
        /// <summary>
        /// Unlike ForceUpload, this takes both a Cvd id and a container id; both return the
        /// affected Container.
        /// </summary>
        Container ForceUploadPendingAssignment(ISession session, PvdId cvdId, ContainerId containerId);

        IQueryResult<DomainGroup> ListAllGroups(ISession session);
        IList<BaseImage> ListHighestVersionLayersPerBiid(ISession session);

        /// <summary>
        /// Takes initial status code, status text, user, obsolete flag and total count in one call
        /// and returns the created Task.
        /// </summary>
        Task CreateTask(ISession session, string entity, TaskName name, TaskStatusCode statusCode, string status, string user, bool obsolete, int total);
        bool RemoveTask(ISession session, TaskId taskId);

        /// <summary>
        /// Events can be removed either by an explicit id list or by a FilterExpression, in the
        /// overload below.
        /// </summary>
        void RemoveEvents(ISession session, IList<EventId> eventIds);
        void RemoveEvents(ISession session, FilterExpression filters);

        /// <summary>
        /// Takes no ISession, so the caller has no way to pass its session to this operation.
        /// </summary>
        void RemoveBaseImageVersion(BaseImage baseImage);

        void AddTaskBiExtension(ISession session, BaseImage baseImage, int taskId);
        CollectionId AddCollection(ISession session, string name, string description, FilterExpression expression);
        IList<Collection> ListCollectionsSortedByName(ISession session);
        IList<CollectionWithCvdCount> GetCollectionsWithCvdCount(ISession session, IList<CollectionId> ids);
        IList<CollectionWithCount> GetCollectionsWithCount(ISession session, IList<CollectionId> ids);
        IList<Collection> GetCollections(ISession session, IList<CollectionId> collectionIds);
        void AddCvdsToCollection(ISession session, Collection collection, IList<Pvd> pvds);
        /// <summary>
        /// The out list must be assigned on every normal return, as C# requires. Callers therefore
        /// get a list here even when they only use the returned PvdId list.
        /// </summary>
        IList<PvdId> RemoveCvdFromCollection(ISession session, Collection collection, IList<Pvd> pvds, out IList<Pvd> missingPvds);
		void RemoveCollection(ISession session, Collection collection);
        /// <summary>
        /// Looks up collections for a single PvdId and returns each with a Cvd count.
        /// </summary>
        IList<CollectionWithCvdCount> ListCollections(ISession session, PvdId pvdId);

        void AddAuditEvents(ISession session, IList<AuditEvent> events);
        string GetEventException(ISession session, EventId eventId);
        void UpdatePolicyInfoForAllVersion(ISession session, PolicyIdentifier policyIdentifier, string name, string description);
        /// <summary>
        /// Unlike the policy and base-image updates, this also replaces the collection's
        /// FilterExpression together with its name and description.
        /// </summary>
        void UpdateCollectionInfo(ISession session, CollectionId collectionId, string name, string description, FilterExpression filterExpression);
        DomainGroup GetGroupByName(ISession session, string name);
        Collection GetCollectionByName(ISession session, string name);
        /// <summary>
        /// Returns a list for a name, while the overload taking a biId as well returns a single
        /// BaseImage.
        /// </summary>
        IList<BaseImage> GetBaseImageByName(ISession session, string name);
        IList<BaseImageWithCvdCount> GetBaseImageWithCvdCountByName(ISession session, string name);
        Policy GetPolicyByName(ISession session, string name);
        BaseImage GetBaseImageByName(ISession session, string name, int biId);
        /// <summary>
        /// Both this and GetPolicyVersionsWithCvds take an id plus an ImageVersion bound and return
        /// versions paired with a Cvd count.
        /// </summary>
        IList<BaseImageWithCvdCount> GetBiVersionsWithCvds(ISession session, int biId, ImageVersion version);
        BaseImage GetBi(ISession session, string name, ImageVersion version);
        BaseImageWithCvdCount GetBiWithCvdCount(ISession session, int biid, ImageVersion version);
        IList<Pvd> GetPreviousPolicyCvds(ISession session, PolicyIdentifier policyIdentifier);
        IList<PolicyWithCvdCount> GetPolicyVersionsWithCvds(ISession session, int policyId, ImageVersion maxVersion);

        /// <summary>
        /// The first two return an IQueryResult, while the transaction-scoped lookup below returns
        /// an ICriteria for further refinement.
        /// </summary>
        IQueryResult<SubTransaction> ListSubTransactions(ISession session);
        IQueryResult<SubTransaction> ListCvdSubTransactions(ISession session, PvdId pvdId);
        ICriteria ListSubTransactionsCriteria(ISession session, TransactionId transactionId);

        IQueryResult<DomainGroup> ListAdminGroupsExcludingId(ISession session, IList<GroupId> groupIds);

        void CancelTestBiRules(ISession session, IList<Pvd> pvds);

        /// <summary>
        /// fetchPermissions decides whether permissions are requested with the roles; callers that
        /// read permissions afterwards should pass true.
        /// </summary>
        IQueryResult<Role> ListRoles(ISession session, bool fetchPermissions);
        Role GetRole(ISession session, RoleId roleId, bool fetchPermissions);
        /// <summary>
        /// The session comes last in this signature, unlike the rest of the interface, so argument
        /// order must be watched when calling it.
        /// </summary>
        RoleId AddRole(string name, string description, ISession session);
        bool RemoveRole(ISession session, RoleId roleId);
        Role GetRoleByName(ISession session, string name);

        PermissionId AddPermission(ISession session, RoleId roleId, string name);
        void DeletePermission(ISession session, PermissionId permissionId);

        Policy GetLatestPolicy(ISession session, int policyId, bool includeObsolete);

        /// <summary>
        /// Applies removals and additions for one PvdId in a single call and reports the outcome as
        /// a bool.
        /// </summary>
        bool ChangeCollections(ISession session, PvdId pvdId, IList<CollectionId> removeFrom, IList<CollectionId> addTo);

        /// <summary>
        /// The identifier overload needs a session, and the entity overload below takes none and
        /// works on the objects given.
        /// </summary>
        void AssignContainer(ISession session, ContainerId containerId, PvdId pvdId);
        void AssignContainer(Container container, Pvd pvd);
        /// <summary>
        /// Two overloads: one by identifiers (PvdId, ImageIdentifier, TaskId), one by loaded
        /// entities. Both return the new Assignment.
        /// </summary>
        Assignment CreateAssignmentAndCancelPrevious(ISession session, PvdId pvdId, ImageIdentifier coreLayerIdentifier, TaskId taskId, AssignmentStatus status);

        Assignment CreateAssignmentAndCancelPrevious(ISession session, Pvd pvd, BaseImage baseImage, Task task, AssignmentStatus status);
        Assignment CreateAssignment(ISession session, Pvd pvd, BaseImage baseImage, Task task, AssignmentStatus status, AssignmentType type);



        /// <summary>
        /// Same as the overload above but with an explicit Container, which the shorter form does
        /// not receive.
        /// </summary>
        Assignment CreateAssignment(ISession session, Pvd pvd, Container container, BaseImage baseImage, Task task, AssignmentStatus status, AssignmentType type);
        void CreateBlockedAssignmentsForEnforce(ISession session, IEnumerable<Pvd> blockedCvds, Task task);
        IList<Assignment> GetTaskAssignments(ISession session, TaskId taskId);
        /// <summary>
        /// These migration and provisioning setters take no session and act on the Pvd entities
        /// passed in.
        /// </summary>
        void SetCvdsPendingMigration(IEnumerable<Pvd> pvd, AssignBiFlags migrationFlags);
        void SetCvdsPendingProvisioning(IEnumerable<Pvd> pvd, long baseImageSize, AssignBiFlags migrationFlags);
        void ResetCvdsDomainInfoForRebase(Pvd pvd, string domainInfo, AssignBiFlags assignBiFlags);
        /// <summary>
        /// Each pair ties a Pvd to the DomainInfo to apply to it, so one call covers several Cvd
        /// records.
        /// </summary>
        void ResetCvdsDomainInfoForMultiCvdAction(ISession session, IList<KeyValuePair<Pvd, DomainInfo>> migrationPairs, AssignBiFlags assignBiFlags);
        FilterExpression GetDynamicCollectionFilter(Collection collection);

        /// <summary>
        /// These eight lookups share one shape, taking a session and PvdIds and returning
        /// IList&lt;Pvd&gt;; the last accepts any IEnumerable&lt;PvdId&gt;. The signatures do not
        /// tell them apart, so the choice rests on the implementation.
        /// </summary>
        IList<Pvd> GetCvds(ISession session, IList<PvdId> pvdIds);
        IList<Pvd> GetCvdsWithBIs(ISession session, IList<PvdId> pvdIds);
        IList<Pvd> GetCvdsWithContainersAndBIs(ISession session, IList<PvdId> pvdIds);
        IList<Pvd> GetCvdsWithContainers(ISession session, IList<PvdId> pvdIds);
        IList<Pvd> GetCvdsWithContainersAndVolumes(ISession session, IList<PvdId> pvdIds);
        IList<Pvd> GetCvdsWithContainersAndVolumesAndObjects(ISession session, IList<PvdId> ids);
        IList<Pvd> GetCvdsWithContainersAndVolumesAndBIs(ISession session, IList<PvdId> pvdIds);
        IList<Pvd> GetCvdsWithContainersAndVolumesAndBIsAndObjects(ISession session, IEnumerable<PvdId> pvdIds);
        int CountLicensedCvds(ISession session);
        int CountActiveCvds(ISession session);
        /// <summary>
        /// The threshold is a whole number of days passed as an int.
        /// </summary>
        int CountUnprotectedCvds(ISession session, int protectedCvdThresholdInDays);
        int CountCvdsResidingOnVolume(ISession session, Volume volume);
        /// <summary>
        /// Pairs a finished list with the ICriteria below built for the same arguments, for callers
        /// that need to refine the query.
        /// </summary>
        IList<Pvd> GetCvdsWithPendingOrActualLayerFromOlderVersion(ISession session, ImageIdentifier biIdentifier, bool isReference);
        ICriteria GetCvdsWithPendingOrActualLayerFromOlderVersionCriteria(ISession session, ImageIdentifier biIdentifier, bool reference);
        int CountContainers(ISession session, ContainerType containerType);
        /// <summary>
        /// Receives only the containers and no session.
        /// </summary>
        void UpdatePvdUploadCounterToZeroPercent(IList<Container> containers);
        Collection GetCollection(ISession session, CollectionId collectionId);

        BaseImage GetFirstBiByBiId(ISession session, int biId);
        IList<BiRulesDetails> GetBiRulesDetailsByName(ISession session, string name);
        /// <summary>
        /// Stores the rules content as a byte array together with a BiRulesStatus, and returns the
        /// created BiRulesDetails.
        /// </summary>
        BiRulesDetails AddBiRulesDetails(ISession session, string name, string description, string path, BiRulesStatus status, byte[] image);
        void RemoveBiRulesDetails(ISession session, BiRulesDetails biRulesDetails);
        BiRulesDetails GetDefaultBiRulesDetails(ISession session);
        void SetDefaultBiRulesDetails(ISession session, BIRulesId biRulesId);
        void UpdateBiRulesDetailsInfo(ISession session, BIRulesId biRulesId, string name, string description);

        /// <summary>
        /// Configuration is plain string keys and values. GetConfigParams returns a Dictionary, so
        /// each key appears at most once in it.
        /// </summary>
        void SetConfigParam(ISession session, string key, string value);
        string GetConfigParam(ISession session, string key);
        Dictionary<string, string> GetConfigParams(ISession session);

        Container GetContainerWithCvdAndVolume(ISession session, ContainerId containerId);
        Container GetContainerWithCvdAndVolumeAndObjects(ISession session, ContainerId containerId);

        /// <summary>
        /// Takes no session and applies the same enabled flag, connection limit and cache size to
        /// every container in the list.
        /// </summary>
        void EnableBranchReflector(IList<Container> containers, bool enabled, int defaultConnectionLimit, int defaultCacheSize);
        void PauseBranchReflector(IList<Container> containers, bool paused);

        void ClearPendingBaseImage(ISession session, Pvd pvd);
        void RemovePendingLayersAndRules(ISession session, Pvd cvd);
        /// <summary>
        /// Entity overload taking loaded BaseImage objects and a BIRulesId; the identifier overload
        /// below takes ImageIdentifier values and no rules id.
        /// </summary>
        void SetCvdPendingLayers(ISession session, Pvd pvd, BaseImage baseImage, IList<BaseImage> appLayers,
                                 BIRulesId biRulesId, AssignBiFlags assignBiFlags);
        void SetCvdPendingLayers(ISession session, PvdId pvdId, ImageIdentifier biIdentifier, IList<ImageIdentifier> layerIdentifiers,
                       AssignBiFlags assignBiFlags);
        void SetCvdObsoletePendingBaseImage(ISession session, PvdId pvdId, ImageIdentifier biIdentifier, IList<ImageIdentifier> layerIdentifiers,
                       AssignBiFlags assignBiFlags);

        /// <summary>
        /// Server-scoped settings are addressed by an int serverId rather than an entity.
        /// </summary>
        void SetMaxConnections(ISession session, int serverId, int connections);
        void SetSslParameters(ISession session, int serverId, bool useSslTransport, int serverBindPort, string findCertificateBySubjectName, string findCertificateByIssuerName);

        Volume GetVolumeByName(ISession session, string name);
        /// <summary>
        /// Needs a SisVolumeConfig besides name, path and description, and returns the created
        /// Volume.
        /// </summary>
        Volume AddVolume(ISession session, string name, string path, string description, SisVolumeConfig config);
        IList<Volume> GetVolumes(ISession session);
        void UpdateVolumeInfo(ISession session, int id, string name, string path, string description);
        ICriteria ListDbVolumesWithCvdCount(ISession session);
        IList<AdGroup> ListDeviceADGroups(ISession session, ContainerId containerId);
        IList<AdGroup> ListADGroups(ISession session);
        void RemoveVolume(ISession session, int volumeId);

        /// <summary>
        /// Work-queue entries are keyed by long ids, unlike the int ids used for volumes.
        /// </summary>
        WorkQueueEntity GetWorkTask(ISession session, long id);
        IList<WorkQueueEntity> GetWorkQueueEntities(ISession session, WorkTasks taskType);

        ReportId AddReport(ISession session, Report report);
        void DeleteReports(ISession session, IList<ReportId> reportIds);
        ICriteria ListDbReports(ISession session);
        /// <summary>
        /// Takes four separate cutoff times, one per kind of data, so each kind can be pruned to a
        /// different age.
        /// </summary>
        void PruneTransactions(ISession session, DateTime subTransactionsDateTime, DateTime steadyStateDateTime,
                               DateTime biUpdateDateTime, DateTime pruneAllDateTime);
        void PruneEvents(ISession session, DateTime pruneEventsDateTime);
        /// <summary>
        /// Adds an EventSeverity to the time cutoff of the overload above.
        /// </summary>
        void PruneEvents(ISession session, DateTime pruneEventsDateTime, Ralsalia.Common.Events.EventSeverity eventSeverity);
        void PruneIopsStat(ISession session, DateTime pruneDateTime);
        /// <summary>
        /// Unlike PruneIopsStat, returns an int.
        /// </summary>
        int PruneStatistics(ISession session, DateTime pruneDateTime);
        /// <summary>
        /// statisticsPageSize sets a page size for collection; the overload below adds a DateTime.
        /// </summary>
        Ralsalia.Common.StatisticsInfrastructure.StatisticsCollectorWrapper CollectStatistics(ISession session, StatisticsCollectorTransformer transformer, int statisticsPageSize);
        Ralsalia.Common.StatisticsInfrastructure.StatisticsCollectorWrapper CollectStatistics(ISession session, StatisticsCollectorTransformer transformer, int statisticsPageSize, DateTime dateTime);
        void SetCvdComment(ISession session, PvdId pvdId, string comment, string name);
        Driver AddDriver(ISession session, Driver driver);
        Folder GetFolder(ISession session, FolderId folderId);
        bool RemoveFolder(ISession session, Folder folder);
        /// <summary>
        /// Takes no session and only the folder and its new name.
        /// </summary>
        void RenameFolder(Folder folder, string name);
        IList<Folder> ListFolders(ISession session);
        IList<Folder> ListFolders(ISession session, FolderId folderId);
        IList<Folder> ListProfileFolders(ISession session, ProfileId profileId);
        IList<Driver> GetDrivers(ISession session, IList<DriverId> drivers);
        void AddDriversToFolder(ISession session, Folder folder, IList<Driver> drivers);
        void RemoveDriversFromFolder(ISession session, Folder folder, IList<Driver> drivers);
        ICriteria ListFolderDrivers(ISession session, FolderId folderId);
        void DeleteDrivers(ISession session, IList<Driver> drivers);
        /// <summary>
        /// Looks up by an existing Driver object rather than an id and returns the stored match.
        /// </summary>
        Driver GetDriverByLogicalId(ISession session, Driver driver);
        Folder GetFolderSiblingByName(ISession session, string name, FolderId parent);
        ProfileId AddProfile(ISession session, Profile profile);
        Profile GetProfile(ISession session, ProfileId profileId);
        IList<Profile> GetProfiles(ISession session, IList<ProfileId> profileIds);
        void RemoveProfiles(ISession session, IList<ProfileId> ids);
        void RemoveProfileByName(ISession session, string profileName);
        /// <summary>
        /// The license arrives as a byte array with its LicenseKeyType; reading it back yields a
        /// LicenseStore instead.
        /// </summary>
        void UpdateLicense(ISession session, byte[] image, LicenseKeyType type);
        LicenseStore GetLicense(ISession session);
        Profile GetProfileByName(ISession session, string name);

        void SetTaskWorkQueueEntityAction(NHibernate.ISession session, Task task, WorkQueueEntityAction action);
        void SetWorkQueueEntityAction(ISession session, IList<long> workQueueEntityIds, WorkQueueEntityAction action);

        int DeleteAllDrivers(ISession session);

        /// <summary>
        /// The new due time is relative, expressed by name in milliseconds from the call, and
        /// passed as a long.
        /// </summary>
        void UpdateLongTasksDueDate(ISession session, WorkTasks longTaskType, long updatedDueInMillisecondsFromNow);
        Task GetTask(NHibernate.ISession session, TaskId taskId);
        IList<TaskBaseImageInfo> GetAppCaptureTasks(ISession s, IList<TaskId> taskIds);

        /// <summary>
        /// maxResults caps the number of Pvd records returned for the given sid.
        /// </summary>
        IList<Pvd> GetUserCvds(ISession session, string sid, int maxResults);
        IList<Pvd> GetMatchingUserCvds(ISession session, string searchString);
        ContainerDriverInfo GetDriversInfo(ISession session, ContainerId containerId);
        void SetDriverEnabled(Driver driver, bool enabled);
        void AllowWebAccess(Pvd pvd, bool allowed);
        IList<LicenseKey> GetBiLicenseKeys(ISession session, ImageIdentifier biIdentifier);
        void UpdateBiLicenseKeys(ISession session, int biId, IList<LicenseKey> changedKeys);
        void DeleteBiLicenseKeys(ISession session, IList<LicenseKey> deletedKeys);
        /// <summary>
        /// Groups PvdIds under each ImageIdentifier; the next member groups them under each
        /// LayerAssignment instead.
        /// </summary>
        IDictionary<ImageIdentifier, IList<PvdId>> GetCvdsForApply(ISession session, IList<long> assignmentIds, bool completed, bool isMigration);
        IDictionary<LayerAssignment, IList<PvdId>> GetAssignmentPairsForApply(ISession session, IList<long> assignmentIds, bool onlyCompleted);
        IList<BaseImage> GetAllCvdsPendingLayers(ISession session, IEnumerable<PvdId> cvdIds);
        /// <summary>
        /// The timeline lookups share one shape: a PvdId and a start and end time, each returning
        /// one record type for that window.
        /// </summary>
        IList<AuditEvent> GetTimelineAuditEvents(ISession session, PvdId cvdId, DateTime startTime, DateTime endTime);
        IList<Event> GetTimelineEvents(ISession session, PvdId cvdId, DateTime startTime, DateTime endTime);
        IList<Assignment> GetTimelineAssignments(ISession session, PvdId cvdId, DateTime startTime, DateTime endTime);
        IList<Task> GetTimelineTasks(ISession session, PvdId cvdId, DateTime startTime, DateTime endTime);
        IList<DataTransaction> GetTimelineDataTransactions(ISession session, PvdId cvdId, DateTime startTime, DateTime endTime);
        IList<Alarm> GetTimelineAlarms(ISession session, PvdId cvdId, DateTime startTime, DateTime endTime);
        /// <summary>
        /// Two separate limits bound the search: how many users, and how many Cvd records per user.
        /// </summary>
        IList<UserCvdPair> GetWebUserCvdOnQuickSearch(ISession session, string userInput, int maxNumOfUsers, int maxNumOfCvdsPerUser);
        IList<CvdUserProfile> GetUserProfilesById(ISession session, IList<int> userIds);
        IList<BaseImage> GetBaseImagesByImageIdentifiers(ISession session, IList<ImageIdentifier> ids);

        void AddUpgradeCodesToBaseImage(ISession session, BaseImage layer, IEnumerable<string> upgradeCodes);
        IList<string> GetUpgradeCodes(ISession session, BaseImage layer);
        /// <summary>
        /// Returns int ids for the given biIds, upgrade codes and OSVersion.
        /// </summary>
        IList<int> CalculateLayerUpgradeCandidates(ISession session, IList<int> biIds, IList<string> upgradeCodes, OSVersion osVersion);

        /// <summary>
        /// Takes no ISession; it works from a management id, a path and an IFileSystem, and
        /// basicTestsOnly chooses a smaller set of checks.
        /// </summary>
        IVolumeCompatibility RunVolumeCompatibility(long mgmtId, string path, IFileSystem rawFileSystem, bool basicTestsOnly);
        int CountProblematicCvds(ISession session);

        /// <summary>
        /// Like CreateAssignment, but also receives the previous Assignment to build from.
        /// </summary>
        Assignment CreateAssignmentFromAssignment(ISession session, Pvd pvd, Container container, BaseImage baseImage,
                                                  Task task, AssignmentStatus status, AssignmentType type,
                                                  Assignment prevAssignment);
        IList<MongoServerNode> GetMongoServerNodes(ISession session);
        MongoServerNode AddMongoServerNode(ISession session, MongoServerNode mongoServerNode);
        MongoServerNode GetMongoServerNode(ISession session, int id);
        /// <summary>
        /// Accepts an array of replica statuses, letting one call match several at once.
        /// </summary>
        IList<MongoServerNode> GetMongoServerNodesByReplicaStatuses(ISession session, MongoReplicaSetStatus[] replicaSetStatuses);
        MongoServerNode GetMongoServerNodeByServerId(ISession session, int serverId);
        IList<MongoServerNode> AddMongoServerNodes(ISession session, IEnumerable<MongoServerNode> services);
        void UpdateMongoServerNodes(ISession session, IList<MongoServerNode> nodes);
        MongoServerNode GetLocalMongoServerNode(ISession session, string serviceName);
        IList<Volume> GetAvialableVolumes(ISession session);
        IList<LayerGroup> AddLayerGroups(ISession session, IList<LayerGroup> layerGroups);
        void RemoveLayerGroups(ISession session, IList<LayerGroup> layerGroups);
        LayerGroup UpdateLayerGroup(ISession session, LayerGroup oldLayerGroup, LayerGroup newlayerGroup);
        /// <summary>
        /// Overloaded to count by Cvd ids or by task ids; both return an int.
        /// </summary>
        int GetCvdsWithOngoingAssignmentsCount(ISession session, IList<PvdId> cvds);
        int GetCvdsWithOngoingAssignmentsCount(ISession session, IList<TaskId> taskIds);
        IList<PvdId> GetCvdsAssociatedToTasks(ISession session, IList<TaskId> taskIds);
        /// <summary>
        /// Preferences are keyed per user sid and key, with string values.
        /// </summary>
        void SetUserPreferenceParam(ISession session, string sid, string key, string value);
        string GetUserPreferenceParam(ISession session, string sid, string key);


        bool TasksHaveLiveAssignments(ISession session, IList<TaskId> taskIds);


        /// <summary>
        /// Receives the host name, disk free-space info and a double threshold for the local node.
        /// </summary>
        void UpdateLocalMongoServerNode(ISession session, string hostName, Ralsalia.Common.Win32Interop.DiskFreeSpaceInfo diskInfo, double notEnoughDiskThreshold);
    }
}
