/*
 * Declares the paged and id-based read queries over the server's entities, each run inside an
 * NHibernate ISession that the caller passes in. Methods named Next… take PageProperties and
 * return an IQueryPage. Most Get… methods take a list of ids and return an IQueryResult, which can
 * be enumerated and also gives a count and a list. The session parameter matches the delegates
 * that IStorage.RunQuery and RunUpdate hand a session to, so these calls can be placed inside
 * those delegates.
 */
using System.Collections.Generic;
using NHibernate;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Entities;

namespace Ralsalia.Server.Common.Database
{
    /// <summary>
    /// Session lifetime and transaction belong to the caller; every member takes the ISession as
    /// its first argument.
    /// </summary>
    public interface IPagingStorageOperations
    {
        /// <summary>
        /// The ContainerType argument selects which kind of container is paged;
        /// GetContainerProjections below takes the same pair for a projection page.
        /// </summary>
        IQueryPage<Container> NextContainers(ISession s,
            ContainerType containerType,
            PageProperties pageProperties);

        /// <summary>
        /// Besides the type and page settings it takes one ContainerId, the same pattern that
        /// GetPvdsPageOf and GetAssignmentsPageOf follow for their own ids.
        /// </summary>
        IQueryPage<Container> GetContainersPageOf(ISession s,
            ContainerType containerType,
            PageProperties pageProperties,
            ContainerId containerId);

        IQueryPage<PolicyWithCvdCount> NextPolicies(ISession s,
            PageProperties pageProperties);

        IQueryPage<Event> NextEvents(
            ISession s,
            PageProperties pageProperties);

        IQueryPage<Alarm> NextAlarms(ISession s,
            PageProperties pageProperties);

        /// <summary>
        /// NextPvds has four overloads that differ in filtering arguments: none, a CollectionId, a
        /// biId with a LayerStatus and an isBaseImage flag, or a LayerStatus alone. The
        /// CollectionId overload takes its filter before PageProperties, while the others take it
        /// after, so check the argument order when choosing one.
        /// </summary>
        IQueryPage<Pvd> NextPvds(ISession s, PageProperties pageProperties);

        IQueryPage<Pvd> NextPvds(ISession s, CollectionId collectionId, PageProperties pageProperties);

        IQueryPage<Pvd> NextPvds(ISession s,
            PageProperties pageProperties,
            int biId,
            LayerStatus layerStatus,
            bool isBaseImage);

        IQueryPage<Pvd> NextPvds(ISession s,
            PageProperties pageProperties,
            LayerStatus layerStatus);

        IQueryPage<Pvd> GetPvdsPageOf(
            ISession s,
            PageProperties pageProperties,
            PvdId pvdId);

        /// <summary>
        /// Returns pages of Pvd, the same element type as NextPvds and NextArchivePvds.
        /// </summary>
        IQueryPage<Pvd> NextCvds(
            ISession s,
            PageProperties pageProperties);

        /// <summary>
        /// Unlike the paging methods it returns a plain IList, so the result is not split into
        /// pages; the three flags choose which history entries are included for the given id.
        /// </summary>
        IList<CvdHistoryEvent> GetPvdHistory(ISession s,
            PvdId cvdId,
            bool reference,
            bool includeSteadyStateTransactions,
            bool includeDebugEvents);

        IQueryPage<BaseImageWithCvdCount> NextBIs(ISession s,
            PageProperties pageProperties);

        IQueryPage<DomainGroup> NextGroups(
            ISession s,
            RoleId role,
            PageProperties pageProperties);

        IQueryPage<Task> NextTasks(
            ISession s,
            PageProperties pageProperties);

        /// <summary>
        /// Id-based lookups such as this one return IQueryResult rather than IQueryPage, so they
        /// take no PageProperties; the element type of the id list differs per entity (typed ids,
        /// int or long).
        /// </summary>
        IQueryResult<Container> GetContainers(
            ISession s,
            IList<ContainerId> containerIds);

        IQueryPage<CollectionWithCount> NextCollectionsWithCount(ISession s,
                                                                 PageProperties pageProperties);

        IQueryPage<CollectionWithCvdCount> NextCollections(
            ISession s,
            PageProperties pageProperties);

        /// <summary>
        /// Policies, base images and volumes are looked up by plain int ids, while audit events,
        /// assignments, servers, gateway servers and instances use long ids.
        /// </summary>
        IQueryResult<PolicyWithCvdCount> GetPolicies(ISession s, IList<int> policyIds);

        IQueryResult<Pvd> GetPvds(ISession s,
            IList<PvdId> pvdIds);

        IQueryResult<Alarm> GetAlarms(
            ISession s,
            IList<AlarmId> alarmIds);

        IQueryResult<Event> GetEvents(
            ISession s,
            IList<EventId> eventIds);

        IQueryResult<AuditEvent> GetAuditEvents(
            ISession s,
            IList<long> eventIds);

        IQueryResult<DomainGroup> GetGroups(
            ISession s,
            IList<GroupId> groupIds);

        IQueryResult<BaseImageWithCvdCount> GetBIs(
            ISession s,
            IList<int> biIds);

        IQueryResult<Task> GetTasks(
            ISession s,
            IList<TaskId> taskIds);

        IQueryPage<AuditEvent> NextAuditEvents(ISession s,
            PageProperties pageProperties);

        /// <summary>
        /// Scopes the page by a TransactionId, which comes ahead of the page settings.
        /// </summary>
        IQueryPage<SubTransaction> NextSubTransactions(ISession s,
            TransactionId transactionId,
            PageProperties pageProperties);

        IQueryPage<DataTransaction> NextTransactions(ISession s,
            PageProperties pageProperties);

        /// <summary>
        /// Each method named …Projections, and also GetDisconnectInfo, returns
        /// QueryProjectionsResult pages instead of entities; GetDisconnectInfo additionally takes
        /// hoursBack, an int window counted in hours.
        /// </summary>
        IQueryPage<QueryProjectionsResult> GetTransactionProjections(ISession s,
            PageProperties pageProperties);

        IQueryPage<QueryProjectionsResult> GetSubTransactionProjections(ISession s,
            PageProperties pageProperties);

        IQueryPage<QueryProjectionsResult> GetAssignmentProjections(ISession s,
            PageProperties pageProperties);

        IQueryPage<QueryProjectionsResult> GetDisconnectInfo(ISession s,
            PageProperties pageProperties,
            int hoursBack);

        IQueryPage<QueryProjectionsResult> GetEventProjections(ISession s,
            PageProperties pageProperties);

        IQueryPage<QueryProjectionsResult> GetContainerProjections(ISession s,
            ContainerType containerType,
            PageProperties pageProperties);

        IQueryPage<QueryProjectionsResult> GetCvdProjections(ISession s,
            PageProperties pageProperties);

        IQueryResult<DataTransaction> GetTransactions(ISession s,
            IList<TransactionId> transactionIds);

        IQueryPage<Driver> NextDrivers(
            ISession s,
            PageProperties pageProperties);

        IQueryResult<Driver> GetDrivers(
            ISession s,
            IList<DriverId> driverIds);

        IQueryPage<BiRulesDetails> NextBiRulesDetails(ISession s,
            PageProperties pageProperties);

        IQueryResult<BiRulesDetails> GetBiRulesDetails(
            ISession s,
            IList<BIRulesId> biRulesIds);

        IQueryPage<Assignment> NextAssignments(
            ISession session,
            PageProperties pageProperties);

        /// <summary>
        /// Takes the collection as a plain int, whereas the NextPvds overload takes a typed
        /// CollectionId.
        /// </summary>
        IQueryPage<Assignment> NextCollectionAssignments(ISession session,
            PageProperties pageProperties,
            int collectionId);

        IQueryPage<Assignment> GetAssignmentsPageOf(
            ISession session,
            PageProperties pageProperties,
            long assignmentId);

        IQueryResult<Assignment> GetAssignments(ISession session,
            IList<long> assignmentIds);

        IQueryPage<ServerNode> NextServers(ISession session,
            PageProperties pageProperties);

        IQueryPage<GatewayServerNode> NextGatewayServers(ISession session,
            PageProperties pageProperties);

        IQueryPage<VolumeWithCvdCount> NextVolumes(ISession session,
            PageProperties pageProperties);

        IQueryResult<ServerNode> GetServers(ISession session, IList<long> ids);

        IQueryResult<GatewayServerNode> GetGatewayServers(ISession session, IList<long> ids);

        IQueryResult<VolumeWithCvdCount> GetVolumes(ISession session, IList<int> ids);

        IQueryPage<Pvd> NextArchivePvds(
            ISession session,
            PageProperties pageProperties);

        IQueryPage<Report> NextReports(ISession session,
            PageProperties pageProperties);

        IQueryResult<Report> GetReports(ISession session,
            IList<ReportId> ids);

        /// <summary>
        /// This overload of NextDrivers adds a FolderId between the session and the page settings.
        /// </summary>
        IQueryPage<Driver> NextDrivers(
            ISession s,
            FolderId folderId,
            PageProperties pageProperties);

        IQueryPage<Profile> NextProfiles(ISession s,
            PageProperties pageProperties);

        IQueryResult<Profile> GetProfiles(
            ISession s,
            IList<ProfileId> profileIds);

        /// <summary>
        /// Takes an ImageIdentifier plus a reference flag; GetPvdHistory also has a reference flag.
        /// </summary>
        IQueryPage<Pvd> NextBIPreviousVersionCvds(
            ISession session,
            ImageIdentifier baseImageIdentifier,
            bool reference,
            PageProperties pageProperties);

        IQueryPage<RvmInstanceView> NextInstances(
            ISession s,
            PageProperties pageProperties);

        IQueryPage<RvmRestrictionWithEntitlementCount> NextRestrictions(
            ISession s,
            PageProperties pageProperties);

        IQueryPage<RvmEntitlement> NextEntitlements(
            ISession s,
            PageProperties pageProperties);

        IQueryPage<RvmSourceVm> NextSourceVms(
            ISession s,
            PageProperties pageProperties);

        IQueryPage<WebReportContainer> NextWebReportContainers(
            ISession s,
            PageProperties pageProperties);

        IQueryPage<RvmRestriction> NextRvmRestrictions(ISession s, PageProperties pageProperties);
        IQueryPage<ActiveDirectoryEntity> NextActiveDirectoryUsersAndGroups(ISession s, PageProperties pageProperties);

        /// <summary>
        /// GetInstances returns RvmInstance and GetInstancesView returns RvmInstanceView; both take
        /// long ids in a parameter named instancesGuids.
        /// </summary>
        IQueryResult<RvmInstance> GetInstances(
            ISession session,
            IList<long> instancesGuids);

        IQueryResult<RvmInstanceView> GetInstancesView(
            ISession session,
            IList<long> instancesGuids);

        IQueryPage<CvdMigrationDownloadStatusView> GetCvdsMigrationDownloadOnlyStatuses(ISession s,
             PageProperties pageProperties);

        IQueryPage<CombinedMgmtNode> NextManagementServerNodes(
            ISession session,
            PageProperties pageProperties);

        IQueryPage<LayerGroupWithBaseLayer> NextLayerGroupsWithBaseLayer(
            ISession session,
            PageProperties pageProperties);
    }

    /// <summary>
    /// Result type of the id-based lookups: it can be enumerated like any sequence, and Count and
    /// AsList serve callers that need the size or indexed access.
    /// </summary>
    public interface IQueryResult<T> : IEnumerable<T>
    {
        int Count { get; }
        IList<T> AsList();
    }
}
