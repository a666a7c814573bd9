/*
 * Adapts an IAdminApi to the IManagementApi interface used by the presentation shell. Most members
 * forward to the one wrapped API, sometimes under a different server method name, with parameters
 * reordered, or with a trailing argument fixed. The Create...Query factories build query objects
 * from delegates: one fetches a page, an optional one locates the page holding an item, and one
 * loads items by id. Most page helpers convert ConsolePageProperties through ToPageProperties, and
 * the ordinary CVD helpers also add an archive-date condition through AddArchiveFilter. A few
 * members reshape input first, such as splitting CVDs by reference flag, pairing ids with a domain
 * or scrambling a password. ConfirmRestore, ForceUpload and RejectContainers raise
 * PendingListChange after their server call returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Management.ClientCommon;
using Management.ClientCommon.Domain;

using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.PresentationShell
{
    /// <summary>
    /// The only instance state is the wrapped API reference and the PendingListChange subscriber
    /// list, and no server result is cached between calls.
    /// </summary>
    public class ManagementApi : IManagementApi
    {
        /// <summary>
        /// Set once in the constructor and never reassigned. The constructor does not check it for
        /// null, so a null adminApi surfaces as a NullReferenceException on the first forwarded
        /// call.
        /// </summary>
        private readonly IAdminApi managementApi;

        public ManagementApi(IAdminApi adminApi)
        {
            managementApi = adminApi;
        }

        #region IManagementApi Members

        /// <summary>
        /// Raised with this instance as its argument by NotifyPendingCountChange, which within this
        /// class is called from ConfirmRestore, ForceUpload and RejectContainers.
        /// </summary>
        public event DeviceModelEventHandler PendingListChange;

        /// <summary>
        /// Public, and also the item-loading delegate handed to CreateCollectionQuery. The id list
        /// goes to the server unchanged.
        /// </summary>
        public IList<CollectionInfo> GetCollections(IList<CollectionId> collections)
        {
            return managementApi.GetCollections(collections);
        }

        public IDomainQuery<AssignmentInfo, long> CreateAssignmentQuery()
        {
            // AssignmentsQuery gets three delegates: NextAssignments for a page,
            // GetAssignmentsPageOf for the page that holds a given assignment id, and
            // GetAssignments for loading by id list. The first two convert the console page
            // properties through ToPageProperties before calling the server.
            return new AssignmentsQuery(NextAssignments,GetAssignmentsPageOf,GetAssignments);
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateBIAssignmentForDevice(IList<ContainerId> containerIds, ImageIdentifier biIdentifier, IList<ImageIdentifier> layerIdentifiers)
        {
            // The server method is spelled ValidateBiAssignmentForDevice, and the arguments keep
            // their order.
            return managementApi.ValidateBiAssignmentForDevice(containerIds, biIdentifier, layerIdentifiers);
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateBIEnforcement(IList<PvdId> pvdIds)
        {
            return managementApi.ValidateBiEnforcement(pvdIds);
        }

        public AssignmentAndDriveCompatibilityValidationResult ValidateRebase(ContainerId containerId, PvdId pvdId, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedAppLayers, IList<ImageIdentifier> removedAppLayers, DomainInfo domainInfo)
        {
            // Arguments, including the added and removed layer lists and the domain, pass through
            // in the same order.
            return managementApi.ValidateRebase(containerId, pvdId, biIdentifier, addedAppLayers, removedAppLayers, domainInfo);
        }
        #region CVDQueries
        public IDomainQuery<ManagementCvdInfo, PvdId> CreateCVDsQuery()
        {
            // NextCvds and GetCvdsPageOf both add the archive-date Eq null condition to the
            // request before it reaches the server. Items are loaded by id through GetCVDs.
            return new CVDQuery(NextCvds, GetCvdsPageOf, GetCVDs);
        }
        public IDomainQuery<ManagementCvdInfo, PvdId> CreateArchivedCVDsQuery()
        {
            // The page-of delegate is null here. NextArchiveCvds calls NextArchivedPvds with only
            // the converted console filters, and no archive condition is added in this class.
            return new AbstractQuery<ManagementCvdInfo, PvdId>(NextArchiveCvds, null, GetCVDs);
        }
        public IDomainQuery<ManagementCvdInfo, PvdId> CreateAssigndAndArchivedCVDsQuery()
        {
            // NextAssigndAndArchivedCvds calls NextPvds without AddArchiveFilter, so the request
            // carries only the converted console filters. The page-of delegate is null.
            return new AbstractQuery<ManagementCvdInfo, PvdId>(NextAssigndAndArchivedCvds, null, GetCVDs);
        }
        public IDomainQuery<ManagementCvdInfo, PvdId> CreateReferenceCvdsQuery()
        {
            // Reference CVD pages and page-of lookups go to the reference endpoints, and items are
            // loaded with GetReferenceCvds instead of GetCVDs.
            return new CVDQuery(NextReferenceCvds, GetReferenceCvdsPageOf, GetReferenceCvds);
        }
        public IDomainQuery<ManagementCvdInfo, PvdId> CreateAllCvdsQuery()
        {
            // Pages come from NextAllPvds and page-of lookups from GetAllPvdsPageOf, with items
            // loaded through GetCVDs.
            return new CVDQuery(NextAllCvds, GetAllCvdsPageOf, GetCVDs);
        }
        #endregion

        public int RegistGatewayServer(GatewayServerNode node)
        {
            // Returns the server's int result as it is.
            return managementApi.RegistGatewayServer(node);
        }

        public IDomainQuery<VolumeWithCvdCount, int> CreateVolumesQuery()
        {
            // Volumes have no page-of delegate. Item loading goes through this class's GetVolumes,
            // which forwards the id list unchanged.
            return new AbstractQuery<VolumeWithCvdCount, int>(NextVolumes, null, GetVolumes);
        }

        public IDomainQuery<ContainerInfo, ContainerId> CreateContainersQuery(ContainerType type)
        {
            // NextContainers and GetContainersPageOf both take a ContainerType as their first
            // parameter, and the type given here is handed to DevicesQuery next to them.
            return new DevicesQuery(type, NextContainers, GetContainersPageOf, GetContainers);
        }

        public IDomainQuery<PolicyInfo, int> CreatePoliciesQuery()
        {
            // Here, and in most of the similar factories below, the item loader is the wrapped
            // API's own method group rather than a wrapper in this class, and the page-of delegate
            // is null.
            return new AbstractQuery<PolicyInfo, int>(NextPolicies, null, managementApi.GetPolicies);
        }

        public IDomainQuery<BaseImageInfo, int> CreateBIQuery()
        {
            // NextBIs names two overloads. C# binds the method group at compile time to the
            // overload whose signature matches AbstractQuery's first delegate parameter.
            return new AbstractQuery<BaseImageInfo, int>(NextBIs, null, managementApi.GetBIs);
        }

        public IDomainQuery<BIRulesDetailsInfo, BIRulesId> CreateBIRulesDetailsQuery()
        {
            return new AbstractQuery<BIRulesDetailsInfo, BIRulesId>(NextBiRulesDetails, null, managementApi.GetBiRulesDetailsList);
        }

        public IDomainQuery<CollectionInfo, CollectionId> CreateCollectionQuery()
        {
            // Uses this class's GetCollections as the item loader rather than a server method
            // group.
            return new AbstractQuery<CollectionInfo, CollectionId>(NextCollections, null, GetCollections);
        }

        public IDomainQuery<EventInfo, EventId> CreateEventQuery()
        {
            // EventsQuery is built with the same three-argument shape as AbstractQuery, and it has
            // no page-of delegate.
            return new EventsQuery(NextEvents, null, managementApi.GetEvents);
        }

        public IDomainQuery<AuditEventInfo, long> CreateAuditEventQuery()
        {
            return new AbstractQuery<AuditEventInfo, long>(NextAuditEvents, null, managementApi.GetAuditEvents);
        }

        public IDomainQuery<AlarmInfo, AlarmId> CreateAlarmQuery()
        {
            return new AbstractQuery<AlarmInfo, AlarmId>(NextAlarms, null, managementApi.GetAlarms);
        }

        public IDomainQuery<ManagementCvdInfo, PvdId> CreateCVDCollectionsQuery(CollectionId collectionId)
        {
            // The collection id is handed to CVDCollectionQuery, and NextCollectionCvds takes a
            // CollectionId as its second parameter. Page-of lookups reuse GetCvdsPageOf, the same
            // helper as the ordinary CVD query.
            return new CVDCollectionQuery(NextCollectionCvds, GetCvdsPageOf, GetCVDs, collectionId);
        }

        public IDomainQuery<GroupInfo, GroupId> CreateGroupsQuery(RoleId id)
        {
            // The role id goes to GroupsQuery. NextGroups takes a RoleId as its first parameter
            // and forwards it with the converted page properties.
            return new GroupsQuery(id, NextGroups, null, managementApi.GetGroups);
        }

        public IDomainQuery<TaskInfo, TaskId> CreateTasksQuery()
        {
            return new AbstractQuery<TaskInfo, TaskId>(NextTasks, null, managementApi.GetTasks);
        }

        public IDomainQuery<ServerNode, long> CreateServersQuery()
        {
            return new AbstractQuery<ServerNode, long>(NextServers, null, managementApi.GetServers);
        }

        public IDomainQuery<GatewayServerNode, long> CreateGatewayServersQuery()
        {
            return new AbstractQuery<GatewayServerNode, long>(NextGatewayServers, null, managementApi.GetGatewayServers);
        }

        public IDomainQuery<TransactionInfo, TransactionId> CreateTransactionQuery()
        {
            return new AbstractQuery<TransactionInfo, TransactionId>(NextTransactions, null, managementApi.GetTransactions);
        }

        public IDomainQuery<DriverInfo, DriverId> CreateDriversQuery()
        {
            return new AbstractQuery<DriverInfo, DriverId>(NextDrivers, null, managementApi.GetDrivers);
        }

        public IDomainQuery<DriverInfo, DriverId> CreateFolderDriversQuery(FolderId folderId)
        {
            // FolderDriverQuery gets the folder id. The NextDrivers method group resolves to
            // whichever overload fits its first delegate parameter: the public page-only one, or
            // the private one that also takes a FolderId and calls NextFolderDrivers.
            return new FolderDriverQuery(NextDrivers, null, managementApi.GetDrivers, folderId);
        }

        public IDomainQuery<ProfileInfo, ProfileId> CreateProfilesQuery()
        {
            return new AbstractQuery<ProfileInfo, ProfileId>(NextProfiles, null, managementApi.GetProfiles);
        }

        public IDomainQuery<ReportInfo, ReportId> CreateReportsQuery()
        {
            return new AbstractQuery<ReportInfo, ReportId>(NextReports, null, managementApi.GetReports);
        }

        public TaskInfo AssignContainerToAnExistingCvd(ContainerId containerId, PvdId pvdId, ImageIdentifier biIdentifier,
                                                       IList<ImageIdentifier> addedLayers,
                                                       IList<ImageIdentifier> removedLayers, DomainInfo domainInfo, bool uOnly, bool allowDecrypted)
        {
            // All arguments, including the uOnly and allowDecrypted flags, pass in the same order.
            // The server's TaskInfo is returned without being inspected.
            return managementApi.AssignContainerToAnExistingCvd(containerId, pvdId, biIdentifier, addedLayers, removedLayers,
                                                                domainInfo,uOnly,allowDecrypted);
        }

        public TaskInfo AssignContainerToAnExistingReferenceCvd(ContainerId containerId, PvdId pvdId,
            ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayers, IList<ImageIdentifier> removedLayers,
            DomainInfo domainInfo, bool uOnly, bool allowDecrypted)
        {
            // Reference-CVD counterpart of AssignContainerToAnExistingCvd, with the same arguments
            // in the same order.
            return managementApi.AssignContainerToAnExistingReferenceCvd(containerId, pvdId, biIdentifier, addedLayers, removedLayers, domainInfo, uOnly, allowDecrypted);
        }

        public void ConfirmRestore(ContainerInfo containerInfo, bool systemOnly, bool allowDecrypted)
        {
            // PvdRef selects the reference endpoint. Both branches pass only the container id and
            // the two flags, not the whole ContainerInfo.
            if (containerInfo.PvdRef)
            {
                managementApi.ConfirmReferenceRestore(containerInfo.ContainerId, systemOnly, allowDecrypted);
            }
            else
            {
                managementApi.ConfirmRestore(containerInfo.ContainerId, systemOnly, allowDecrypted);
            }
            // Runs only after the restore call returns, so if that call throws, subscribers are
            // not notified.
            NotifyPendingCountChange();
        }

        public ContainerInfo ForceUpload(ContainerInfo containerInfo)
        {
            // Uses the same PvdRef branching as ConfirmRestore. The ContainerInfo returned to the
            // caller is the server's result, not the argument.
            var containerInfo1 = containerInfo.PvdRef
                                     ? managementApi.ForceUploadReference(containerInfo.ContainerId)
                                     : managementApi.ForceUpload(containerInfo.ContainerId);
            // Subscribers are notified before the caller receives the result, after the upload
            // request has returned.
            NotifyPendingCountChange();

            return containerInfo1;
        }

        public void RejectContainers(IList<ContainerId> containerIds)
        {
            managementApi.RejectContainers(containerIds);
            // Notification follows the server call, so it is skipped if the rejection throws.
            NotifyPendingCountChange();
        }

        public DashBoardInfo DashboardStats()
        {
            return managementApi.DashboardStats();
        }

        public void RemoveContainers(IList<ContainerId> containerIds)
        {
            // No PendingListChange is raised here.
            managementApi.RemoveContainers(containerIds);
        }

        public IList<RoleInfo> ListRolesWithPermissions()
        {
            // Always asks the server to load permissions. ListRoles is private, so this is the
            // only way this class exposes role listing.
            return ListRoles(true);
        }

        private IList<RoleInfo> ListRoles(bool loadPermissions)
        {
            // The flag is passed through as it is, and this class's only caller passes true.
            return managementApi.ListRoles(loadPermissions);
        }

        public IList<CollectionInfo> ListAllCollections()
        {
            return managementApi.ListAllCollections();
        }
        
        public IList<FolderInfo> ListAllFolders()
        {
            return managementApi.ListAllFolders();
        }

        public QueryPage<PvdId> NextCollectionCvdIds(CollectionId collectionId, PageProperties pageProperties)
        {
            // The collection id and the page properties are forwarded unchanged. Unlike the query
            // helpers, this takes server PageProperties directly.
            return managementApi.NextCollectionCvdIds(collectionId, pageProperties);
        }

        public QueryPage<PvdId> NextBIPreviousVersionCvdIds(ImageIdentifier baseImageIdentifier, PageProperties pageProperties)
        {
            // The server PageProperties go through unconverted, and the result is a page of ids
            // only.
            return managementApi.NextBiPreviousVersionCvdIds(baseImageIdentifier, pageProperties);
        }

        public QueryPage<PvdId> NextBIPreviousVersionReferenceCvdIds(ImageIdentifier baseImageIdentifier, PageProperties pageProperties)
        {
            // Reference counterpart of NextBIPreviousVersionCvdIds, with the same arguments.
            return managementApi.NextBiPreviousVersionReferenceCvdIds(baseImageIdentifier, pageProperties);
        }
        public IList<CollectionInfo> ListCVDStaticCollections(PvdId id)
        {
            return managementApi.ListCvdStaticCollections(id);
        }

        /// <summary>
        /// Splits the infos by their Reference flag because ordinary and reference CVDs are removed
        /// through separate server calls. Ids keep their input order within each list.
        /// </summary>
        public void RemovePvdsInfos(IList<ManagementCvdInfo> infos)
        {
            IList<PvdId> pvdIds = new List<PvdId>();
            IList<PvdId> referencePvdIds = new List<PvdId>();

            foreach (var pvdInfo in infos)
            {
                if (pvdInfo.Reference)
                {
                    referencePvdIds.Add(pvdInfo.PvdId);
                }
                else
                {
                    pvdIds.Add(pvdInfo.PvdId);
                }
            }

            // Each server call is skipped when its list is empty, so an empty input makes no
            // calls. For example, three infos with one reference CVD yield RemovePvds with two
            // ids, then RemoveReferencePvds with one.
            if (pvdIds.Count>0)
            {
                managementApi.RemovePvds(pvdIds);
            }

            if (referencePvdIds.Count > 0)
            {
                managementApi.RemoveReferencePvds(referencePvdIds);
            }
        }

        /// <summary>
        /// Takes bare ids and always uses the ordinary endpoint. Unlike RemovePvdsInfos, it calls
        /// the server even when the list is empty.
        /// </summary>
        public void RemovePvds(IList<PvdId> pvdIds)
        {
            managementApi.RemovePvds(pvdIds);
        }

        public void RemoveBaseImageVersions(IList<BaseImageInfo> bis)
        {
            // Only each version's BiIdentifier reaches the server, in input order, and the rest of
            // the BaseImageInfo is ignored.
            IList<ImageIdentifier> identifier = bis.Select(baseImageInfo => baseImageInfo.BiIdentifier).ToList();
            managementApi.RemoveBaseImageVersion(identifier);
        }

        public IList<BaseImageInfo> GetBIVersions(int biId, ImageVersion maxVersion)
        {
            return managementApi.GetBiVersions(biId, maxVersion);
        }

        public void RemovePolicies(IList<PolicyInfo> policies)
        {
            // Projects each PolicyInfo to its PolicyIdentifier, so the server receives identifiers
            // in input order.
            IList<PolicyIdentifier> identifier = policies.Select(policyInfo => policyInfo.PolicyIdentifier).ToList();
            managementApi.RemovePolicies(identifier);
        }

        public IList<CollectionInfo> RemoveCollections(IList<CollectionInfo> collections)
        {
            // ToList runs the deferred Where at once, calling RemoveCollection once per collection
            // in input order. Only collections for which the server returned true are kept. For
            // example, inputs A, B and C with B refused return A and C.
            return collections.Where(collection => managementApi.RemoveCollection(collection.CollectionId)).ToList();
        }

        public IList<CollectionId> RemoveCollections(IList<CollectionId> collections)
        {
            // Same filtering as the overload above, applied to bare ids, so the result is the ids
            // the server reported as removed.
            return collections.Where(collection => managementApi.RemoveCollection(collection)).ToList();
        }

        public IList<ManagementCvdInfo> GetCVDs(IList<PvdId> pvdIds)
        {
            // Item loader for the ordinary, archived, assigned-and-archived, all-CVD and
            // collection CVD queries, forwarding to the server's GetPvds.
            return managementApi.GetPvds(pvdIds);
        }

        public IList<ManagementCvdInfo> GetReferenceCvds(IList<PvdId> pvdIds)
        {
            // Item loader for CreateReferenceCvdsQuery, forwarding to GetReferencePvds.
            return managementApi.GetReferencePvds(pvdIds);
        }

        public bool ValidateCvdCouldBeFinalized(PvdId referenceCvdId)
        {
            return managementApi.ValidateCvdCouldBeFinalized(referenceCvdId);
        }

        public bool RemoveGroups(IList<GroupId> ids)
        {
            return managementApi.RemoveGroups(ids);
        }

        public GroupId AddGroup(string name, RoleId roleId)
        {
            return managementApi.AddGroup(name, roleId);
        }

        public void UpdatePolicyInfo(PolicyIdentifier policyIdentifier, string name, string description)
        {
            managementApi.UpdatePolicyInfo(policyIdentifier, name, description);
        }

        public void UpdatePolicy(PolicyIdentifier policyIdentifier, DesktopPolicy desktopPolicy)
        {
            managementApi.UpdatePolicy(policyIdentifier, desktopPolicy);
        }

        public void UpdateBaseImageInfo(ImageIdentifier imageIdentifier, string name, string description)
        {
            managementApi.UpdateBaseImageInfo(imageIdentifier, name, description);
        }

        public PolicyInfo GetPolicyInfo(PolicyIdentifier policyIdentifier)
        {
            return managementApi.GetPolicyInfo(policyIdentifier);
        }

        public DesktopPolicy GetPolicyContent(PolicyIdentifier policyIdentifier)
        {
            return managementApi.GetPolicyContent(policyIdentifier);
        }

        public IList<CvdHistoryEventInfo> GetPvdHistory(PvdId pvdId, bool includeSteadyStateTransactions, bool includeDebugEvents)
        {
            // Both flags pass straight through. The reference variant below takes the same
            // arguments against the reference endpoint.
            return managementApi.GetPvdHistory(pvdId, includeSteadyStateTransactions, includeDebugEvents);
        }

        public IList<CvdHistoryEventInfo> GetReferencePvdHistory(PvdId pvdId, bool includeSteadyStateTransactions, bool includeDebugEvents)
        {
            return managementApi.GetReferencePvdHistory(pvdId, includeSteadyStateTransactions, includeDebugEvents);
        }

        public IList<BaseImageInfo> ListHighestVersionBaseImagesForBIID(ContainerId deviceId)
        {
            // The device id is forwarded unchanged to a server method with a longer name.
            return managementApi.ListHighestVersionLayerHighestVersionBaseImagesPerBiidUsingUpgradeCodesFromDevice(deviceId);
        }

        public void AckEvents(IList<EventId> ids, bool ack)
        {
            managementApi.AckEvents(ids, ack);
        }

        public TaskInfo AssignBaseImage(IList<PvdId> ids, IList<PvdId> blockedIds, ImageIdentifier biIdentifier)
        {
            // The trailing false is fixed here, so callers of this wrapper cannot set it.
            return managementApi.AssignBi(ids, blockedIds, biIdentifier, false);
        }

        public TaskInfo AssignBaseImageToReference(IList<PvdId> ids, IList<PvdId> blockedIds, ImageIdentifier biIdentifier)
        {
            // The reference variant's server method takes no trailing flag.
            return managementApi.AssignBiToReference(ids, blockedIds, biIdentifier);
        }

        public TaskInfo UpdateAppLayers(IList<PvdId> ids, IList<PvdId> blockedIds, IList<ImageIdentifier> addedLayers, IList<ImageIdentifier> removedLayers)
        {
            // As in AssignBaseImage, the trailing server argument is fixed to false.
            return managementApi.UpdateAppLayers(ids, blockedIds, addedLayers, removedLayers, false);
        }

        public TaskInfo ModifyLayersToReference(IList<PvdId> ids, IList<PvdId> blockedIds, IList<ImageIdentifier> addedLayers, IList<ImageIdentifier> removedLayers)
        {
            // Maps to the server's UpdateAppLayersToReference, which takes no trailing flag.
            return managementApi.UpdateAppLayersToReference(ids, blockedIds, addedLayers, removedLayers);
        }

        public TaskInfo Migrate(IList<PvdId> ids, IList<PvdId> blockedIds, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers, DomainInfo domainInfo, bool downloadOnly)
        {
            // Every CVD is paired with the same DomainInfo instance. Three ids produce three pairs
            // in id order that all share one domain object.
            IList<CvdIdDomainInfoPair> migrationParams = ids.Select(x => new CvdIdDomainInfoPair() { DomainInfo = domainInfo, PvdId = x }).ToList();

            return managementApi.Migrate(migrationParams, blockedIds, biIdentifier, appLayerIdentifiers, downloadOnly);
        }

        public TaskInfo DeviceProvisioning(IList<ContainerId> ids, IList<ContainerId> blocked, ImageIdentifier biIdentifier, PolicyIdentifier policyIdentifier, DomainInfo domainInfo, int volumeId, bool downloadOnly = false)
        {
            // downloadOnly defaults to false when callers omit it. This overload provisions with
            // no app layer list.
            return managementApi.DeviceProvisioning(ids, blocked, biIdentifier, policyIdentifier, domainInfo, volumeId, downloadOnly);
        }

        public TaskInfo DeviceProvisioning(IList<ContainerId> ids, IList<ContainerId> blocked, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers, PolicyIdentifier policyIdentifier, DomainInfo domainInfo, int volumeId, bool downloadOnly = false)
        {
            // Passing app layer identifiers selects this overload, which goes to
            // BaseWithAppLayersProvisioning instead of DeviceProvisioning.
            return managementApi.BaseWithAppLayersProvisioning(ids, blocked, biIdentifier, appLayerIdentifiers, policyIdentifier, domainInfo, volumeId, downloadOnly);
        }

        public IList<TaskId> RemoveTasks(IList<TaskId> ids)
        {
            // The capacity fits the case where every removal succeeds.
            var removedTasks = new List<TaskId>(ids.Count);

            foreach (var taskId in ids)
            {
                // Makes one server call per id, and ids the server refuses are left out of the
                // result, which keeps input order. If a call throws mid-loop, earlier ids stay
                // removed but nothing is returned.
                if (managementApi.RemoveTask(taskId))
                {
                    removedTasks.Add(taskId);
                }
            }

            return removedTasks;
        }

        public PolicyIdentifier AddPolicy(DesktopPolicy desktopPolicy, string name, string description)
        {
            return managementApi.AddPolicy(desktopPolicy, name, description);
        }

        public CollectionId AddCollection(string name, string description, FilterExpression filter)
        {
            // Returns the id the server assigns to the new collection. The filter expression is
            // passed as given.
            return managementApi.AddCollection(name, description, filter);
        }

        public void UpdateCollectionInfo(CollectionId id, string name, string description, FilterExpression filter)
        {
            managementApi.UpdateCollectionInfo(id, name, description, filter);
        }

        public void AddCVDsToCollection(CollectionId collectionId, IList<PvdId> pvds)
        {
            managementApi.AddCvdsToCollection(collectionId, pvds);
        }

        public void RemoveCVDsFromCollection(CollectionId collectionId, IList<PvdId> pvds)
        {
            managementApi.RemoveCvdsFromCollection(collectionId, pvds);
        }

        public bool ConfigureGatewayServer(GatewayServerNode updatedNode,out string message)
        {
            // The out message is filled by the server call and handed back as it is, together with
            // its bool result.
            return managementApi.ConfigureGatewayServer(updatedNode,out message);
        }

        public AlarmInfo GetAlarm(PvdId pvdId)
        {
            // Maps to the server's GetCvdAlarm using the CVD id alone.
            return managementApi.GetCvdAlarm(pvdId);
        }

        #region Subnet bandwidth controls

        public void UpdateSubnetBandwidthLimits(IList<SubnetBandwidthLimitInfo> limits)
        {
            managementApi.UpdateSubnetBandwidthLimits(limits);
        }

        public IList<SubnetBandwidthLimitInfoWithUsage> GetSubnetBandwidthLimits()
        {
            return managementApi.GetSubnetBandwidthLimits();
        }

        #endregion

        #region ProblematicCvds

        public IDomainQuery<ManagementCvdInfo, PvdId> CreateProblematicCvdsQuery()
        {
            // Problematic CVDs use their own page, page-of and loading endpoints, all private
            // helpers below, and no archive condition is added.
            return new CVDQuery(NextProblematicCvds, GetProblematicCvdsPageOf, GetProblematicCvds);
        }

        IList<ManagementCvdInfo> GetProblematicCvds(IList<PvdId> pvdIds)
        {
            return managementApi.GetProblematicCvds(pvdIds);
        }

        IQueryPage<ManagementCvdInfo> GetProblematicCvdsPageOf(ConsolePageProperties pageProperties, PvdId cvdId)
        {
            // Converts the console properties and asks for the page that holds cvdId.
            return managementApi.GetProblematicCvdsPageOf(ToPageProperties(pageProperties), cvdId);
        }

        IQueryPage<ManagementCvdInfo> NextProblematicCvds(ConsolePageProperties pageProperties)
        {
            // The console properties are converted and no archive condition is added.
            return managementApi.NextProblematicCvds(ToPageProperties(pageProperties));
        }

        #endregion

        public bool AssignCollectionPolicy(CollectionId collectionId, PolicyIdentifier policyIdentifier)
        {
            // Returns the server's bool result unchanged.
            return managementApi.AssignCollectionPolicy(collectionId, policyIdentifier);
        }

        public AssignmentCompatibilityValidationResult ValidateStartAppLayerCapture(ContainerId containerId)
        {
            return managementApi.ValidateStartAppLayerCapture(containerId);
        }

        public TaskInfo StartCaptureAppLayer(ContainerId containerId, PolicyIdentifier policyId, int volumeId)
        {
            // The server method is named StartAppLayerCapture and takes its arguments in the same
            // order.
            return managementApi.StartAppLayerCapture(containerId, policyId, volumeId);
        }

        public void FinishCaptureAppLayer(PvdId pvdId, int? biId, ImageVersion version, string name, string description, IList<LicenseKey> licenseKeys)
        {
            // In the server call, version moves after name and description, and the layer type is
            // fixed to App. The server's return value is discarded, although CaptureBaseLayer
            // shows the same call returns a TaskInfo.
            managementApi.CaptureLayer(pvdId, biId, name, description, version, LayerType.App, licenseKeys);
        }

        public TaskInfo CaptureBaseLayer(PvdId pvdId, int? biId, ImageVersion version, string name, string description, IList<LicenseKey> licenseKeys)
        {
            // Same server call as FinishCaptureAppLayer, but with LayerType.Base and the TaskInfo
            // returned to the caller.
            return managementApi.CaptureLayer(pvdId, biId, name, description, version, LayerType.Base, licenseKeys);
        }

        public void AssignPolicy(IList<PvdId> ids, PolicyIdentifier policyIdentifier)
        {
            managementApi.AssignPolicy(ids, policyIdentifier);
        }

        public void AssignPolicyToReference(IList<PvdId> ids, PolicyIdentifier policyIdentifier)
        {
            managementApi.AssignPolicyToReference(ids, policyIdentifier);
        }

        public void AllowNetworkOperations(IList<ContainerId> containerIds, bool allow)
        {
            managementApi.AllowNetworkOperations(containerIds, allow);
        }

        public void WakeupContainer(IList<ContainerId> containerIds, bool markUploadNow)
        {
            // The server method is spelled WakeUpContainer. The collection overload further down
            // targets WakeUpCollection instead.
            managementApi.WakeUpContainer(containerIds, markUploadNow);
        }

        public void RebuildLocalCache(IList<ContainerId> containerIds)
        {
            managementApi.RebuildLocalCache(containerIds);
        }

        public void RestartContainer(IList<ContainerId> containerIds)
        {
            // Forwards to the plural RestartContainers with the full list.
            managementApi.RestartContainers(containerIds);
        }

        public void RestartCollection(IList<CollectionId> collectionIds)
        {
            managementApi.RestartCollection(collectionIds);
        }

        public TaskInfo EnforceAllLayers(IList<PvdId> okList, IList<PvdId> blocked, bool mCleanup)
        {
            // Argument order matches the server's, unlike EnforceBIToReference, whose server call
            // takes mCleanup before the blocked list.
            return managementApi.EnforceAllLayers(okList, blocked, mCleanup);
        }

        public RoleId AddRole(string name, string description)
        {
            return managementApi.AddRole(name, description);
        }

        public bool SetRolePermissions(RoleId roleId, PermissionsListInfo permissions)
        {
            return managementApi.SetRolePermissions(roleId, permissions);
        }

        public bool RemoveRole(RoleId roleId)
        {
            return managementApi.RemoveRole(roleId);
        }

        public void UpdateRoleInfo(RoleId roleId, string name, string description)
        {
            managementApi.UpdateRoleInfo(roleId, name, description);
        }

        public string GetEventException(EventId id)
        {
            return managementApi.GetEventException(id);
        }

        public MiniServerStatus GetServerStatus()
        {
            return managementApi.GetServerStatus();
        }

        public WorkTasks GetRunningCvdTask(PvdId pvdId)
        {
            return managementApi.GetRunningCvdTask(pvdId);
        }

        public IList<ManagementCvdInfo> GetAssociatedCvds(TaskId taskId)
        {
            return managementApi.GetAssociatedCvds(taskId);
        }

        public void UpgradePolicy(PolicyIdentifier policyIdentifier,bool includeReference)
        {
            // The flag chooses between two separate server operations rather than being forwarded.
            if (includeReference)
            {
                managementApi.UpgradePolicyIncludeReference(policyIdentifier);
            }
            else
            {
                managementApi.UpgradePolicy(policyIdentifier);
            }
        }

        public IList<PolicyInfo> GetPolicyVersions(int policyId, ImageVersion maxVersion)
        {
            return managementApi.GetPolicyVersions(policyId, maxVersion);
        }

        public ImageVersion GetLatestPolicyVersion(int policyId)
        {
            return managementApi.GetLatestPolicyVersion(policyId);
        }
        public IList<SubTransactionInfo> NextSubTransactions(TransactionId aggregated, SortDescription sortDescription, FilterExpression filters, int pageIndex, int pageSize)
        {
            // Builds PageProperties directly from the separate sort, filter, index and size
            // arguments, with no ConsolePageProperties conversion.
            return managementApi.NextSubTransactions(aggregated, new PageProperties(sortDescription, filters, pageIndex,
                                                                                    pageSize));
        }

        public void DeleteAllAcknowledgedEvents()
        {
            // Deletes through the filter path using one condition, event acknowledged equals true,
            // wrapped in an AND expression.
            managementApi.DeleteEventsByFilter(new FilterAndExpression(new FilterDescription(ElementProperties.EVENT_ACK, QueryFilterOperator.Eq, true)));
        }

        public IQueryPage<BaseImageInfo> NextBIs(PageProperties pageProperties)
        {
            // Public overload taking server PageProperties. The private NextBIs below takes
            // ConsolePageProperties and converts them first.
            return managementApi.NextBIs(pageProperties);
        }

        public ContainerCharacteristics GetContainerCharacteristics(ContainerId containerId)
        {
            return managementApi.GetContainerCharacteristics(containerId);
        }

        public AgentInformation GetContainerAgentInfo(ContainerId containerId)
        {
            return managementApi.GetContainerAgentInfo(containerId);
        }
        
        public ContainerInfo GetContainerInfo(ContainerId containerId)
        {
            return managementApi.GetContainerInfo(containerId);
        }

        public void DeleteEvents(IList<EventId> ids)
        {
            managementApi.DeleteEvents(ids);
        }

        public void DeleteEventsByFilter(FilterExpression filters)
        {
            managementApi.DeleteEventsByFilter(filters);
        }
        #endregion

        #region Private

        public void NotifyPendingCountChange()
        {
            // Checks for subscribers before invoking, because invoking an event with no handlers
            // attached would throw a NullReferenceException.
            if (PendingListChange != null)
            {
                PendingListChange(this);
            }
        }

        private IQueryPage<PolicyInfo> NextPolicies(ConsolePageProperties pageProperties)
        {
            // Page helper for CreatePoliciesQuery. It converts the console properties and adds no
            // extra condition.
            return managementApi.NextPolicies(ToPageProperties(pageProperties));
        }

        /// <summary>
        /// Combines up to three optional filters under one AND expression. Each is added only when
        /// non-null, so with none set the AND has no children. A user filter plus a quick search,
        /// for example, gives an AND of two expressions with the user filter first.
        /// </summary>
        private static PageProperties ToPageProperties(ConsolePageProperties properties)
        {
            var filter = FilterExpressions.And();

            if (properties.UserFilter != null)
            {
                // The user filter is converted through GetQueryExpression, while the application
                // filter and the quick search are added as they are.
                filter.FilterExpressions.Add(properties.UserFilter.GetQueryExpression());
            }
            if (properties.ApplicationFilter != null)
            {
                filter.FilterExpressions.Add(properties.ApplicationFilter);
            }
            if (properties.QuickSearch != null)
            {
                filter.FilterExpressions.Add(properties.QuickSearch);
            }
            // Sort, page index and page size are copied unchanged. A new PageProperties is made on
            // every call, so AddArchiveFilter changing the result leaves the caller's
            // ConsolePageProperties untouched.
            return new PageProperties(properties.SortDescription, filter, properties.PageIndex, properties.PageSize);
        }

        public IQueryPage<AssignmentInfo> NextAssignments(ConsolePageProperties pageProperties)
        {
            // Public page helper for AssignmentsQuery. It applies only the converted console
            // filters.
            return managementApi.NextAssignments(ToPageProperties(pageProperties));
        }

        private IQueryPage<AssignmentInfo> GetAssignmentsPageOf(ConsolePageProperties pageProperties, long assignmentId)
        {
            // Asks for the page that contains assignmentId under the same converted filters as
            // NextAssignments.
            return managementApi.GetAssignmentsPageOf(ToPageProperties(pageProperties), assignmentId);
        }

        private IList<AssignmentInfo> GetAssignments(IList<long> assignmentIds)
        {
            return managementApi.GetAssignments(assignmentIds);
        }

        #region CVDQueryMethods

        private IQueryPage<ManagementCvdInfo> NextArchiveCvds(ConsolePageProperties consolepageProperties)
        {
            // Calls the archived-specific server endpoint with the converted console filters only.
            return managementApi.NextArchivedPvds(ToPageProperties(consolepageProperties));
        }

        private IQueryPage<ManagementCvdInfo> NextAssigndAndArchivedCvds(ConsolePageProperties consolepageProperties)
        {
            // Goes to NextPvds without AddArchiveFilter, unlike NextCvds below.
            return managementApi.NextPvds(ToPageProperties(consolepageProperties));
        }

        private IQueryPage<ManagementCvdInfo> NextCvds(ConsolePageProperties consolepageProperties)
        {
            // Converts the console properties, then adds the archive-date Eq null condition before
            // asking NextPvds for the page.
            return managementApi.NextPvds(AddArchiveFilter(ToPageProperties(consolepageProperties), false));
        }

        private IQueryPage<ManagementCvdInfo> GetCvdsPageOf(ConsolePageProperties consolepageProperties, PvdId cvdId)
        {
            // Adds the same archive condition as NextCvds, so the page-of lookup and the page
            // listing send identically filtered requests.
            return managementApi.GetPvdsPageOf(AddArchiveFilter(ToPageProperties(consolepageProperties), false), cvdId);
        }

        private IQueryPage<ManagementCvdInfo> NextReferenceCvds(ConsolePageProperties pageProperties)
        {
            return managementApi.NextReferencePvds(ToPageProperties(pageProperties));
        }

        private IQueryPage<ManagementCvdInfo> NextAllCvds(ConsolePageProperties pageProperties)
        {
            // Converts the console properties, then adds the archive condition. AddArchiveFilter
            // returns the same object it changed, so the reassignment only keeps the flow
            // readable.
            var properties = ToPageProperties(pageProperties);
            properties = AddArchiveFilter(properties, false);
            return managementApi.NextAllPvds(properties);
        }

        private IQueryPage<ManagementCvdInfo> GetReferenceCvdsPageOf(ConsolePageProperties pageProperties, PvdId cvdId)
        {
            // The reference page-of lookup uses the converted console filters with no archive
            // condition added.
            return managementApi.GetReferencePvdsPageOf(ToPageProperties(pageProperties), cvdId);
        }

        private IQueryPage<ManagementCvdInfo> GetAllCvdsPageOf(ConsolePageProperties pageProperties, PvdId cvdId)
        {
            // Passes the converted console filters to GetAllPvdsPageOf with cvdId.
            return managementApi.GetAllPvdsPageOf(ToPageProperties(pageProperties), cvdId);
        }
        #endregion

        private IQueryPage<TaskInfo> NextTasks(ConsolePageProperties pageProperties)
        {
            return managementApi.NextTasks(ToPageProperties(pageProperties));
        }

        private IQueryPage<ReportInfo> NextReports(ConsolePageProperties pageProperties)
        {
            return managementApi.NextReports(ToPageProperties(pageProperties));
        }

        private IQueryPage<ServerNode> NextServers(ConsolePageProperties pageProperties)
        {
            return managementApi.NextServers(ToPageProperties(pageProperties));
        }

        private IQueryPage<GatewayServerNode> NextGatewayServers(ConsolePageProperties pageProperties)
        {
            return managementApi.NextGatewayServers(ToPageProperties(pageProperties));
        }
        private IQueryPage<VolumeWithCvdCount> NextVolumes(ConsolePageProperties pageProperties)
        {
            return managementApi.NextVolumes(ToPageProperties(pageProperties));
        }

        private IQueryPage<BaseImageInfo> NextBIs(ConsolePageProperties pageProperties)
        {
            return managementApi.NextBIs(ToPageProperties(pageProperties));
        }

        private IQueryPage<BIRulesDetailsInfo> NextBiRulesDetails(ConsolePageProperties pageProperties)
        {
            return managementApi.NextBiRulesDetails(ToPageProperties(pageProperties));
        }

        private IQueryPage<CollectionInfo> NextCollections(ConsolePageProperties pageProperties)
        {
            return managementApi.NextCollections(ToPageProperties(pageProperties));
        }

        private IQueryPage<EventInfo> NextEvents(ConsolePageProperties pageProperties)
        {
            return managementApi.NextEvents(ToPageProperties(pageProperties));
        }

        private IQueryPage<ManagementCvdInfo> NextCollectionCvds(ConsolePageProperties pageProperties, CollectionId collectionId)
        {
            // The collection id goes first to the server, ahead of the converted page properties.
            return managementApi.NextCollectionCvds(collectionId, ToPageProperties(pageProperties));
        }

        private IQueryPage<GroupInfo> NextGroups(RoleId roleId, ConsolePageProperties pageProperties)
        {
            // The role id is forwarded ahead of the converted page properties.
            return managementApi.NextGroups(roleId, ToPageProperties(pageProperties));
        }

        private IQueryPage<TransactionInfo> NextTransactions(ConsolePageProperties pageProperties)
        {
            return managementApi.NextTransactions(ToPageProperties(pageProperties));
        }

        private IQueryPage<ProfileInfo> NextProfiles(ConsolePageProperties pageProperties)
        {
            return managementApi.NextProfiles(ToPageProperties(pageProperties));
        }

        public IQueryPage<DriverInfo> NextDrivers(ConsolePageProperties pageProperties)
        {
            // Page-only overload, unscoped by folder. The private overload further down adds a
            // FolderId and goes to NextFolderDrivers.
            return managementApi.NextDrivers(ToPageProperties(pageProperties));
        }

        public DriverInfo GetDriverInfo(DriverId driverId)
        {
            return managementApi.GetDriverInfo(driverId);
        }

        private IQueryPage<ContainerInfo> NextContainers(ContainerType containerType, ConsolePageProperties pageProperties)
        {
            // The container type passes through ahead of the converted page properties.
            return managementApi.NextContainers(containerType, ToPageProperties(pageProperties));
        }

        private IQueryPage<ContainerInfo> GetContainersPageOf(ContainerType containerType, ConsolePageProperties pageProperties, ContainerId containerId)
        {
            // Same conversion as NextContainers, asking for the page that contains containerId.
            return managementApi.GetContainersPageOf(containerType, ToPageProperties(pageProperties), containerId);
        }

        private IQueryPage<AuditEventInfo> NextAuditEvents(ConsolePageProperties pageProperties)
        {
            return managementApi.NextAuditEvents(ToPageProperties(pageProperties));
        }

        private IQueryPage<AlarmInfo> NextAlarms(ConsolePageProperties pageProperties)
        {
            return managementApi.NextAlarms(ToPageProperties(pageProperties));
        }

        public PermissionsListInfo GetPermissions()
        {
            return managementApi.GetPermissions();
        }

        public Version GetServerVersion()
        {
            return managementApi.GetServerVersion();
        }

        public MachineInventory GetCVDMachineInventory(PvdId pvdId)
        {
            return managementApi.GetCvdMachineInventory(pvdId);
        }

        public MachineInventory GetBIMachineInventory(ImageIdentifier imageIdentifier)
        {
            return managementApi.GetBiMachineInventory(imageIdentifier);
        }

        public byte[] CVDProgramFileInventoryReport(IList<PvdId> cvdIds, IList<CollectionId> collectionIds)
        {
            // Returns the server's raw byte array, and this class does not interpret it.
            return managementApi.CvdProgramFileInventoryReport(cvdIds, collectionIds);
        }

        public byte[] ProgramFileCVDDiff(ImageIdentifier biId, IList<ImageIdentifier> addedAppLayers,
            IList<ImageIdentifier> removedAppLayers, IList<PvdId> cvdIds, IList<CollectionId> collectionIds,
            bool enforce, bool mCleanup)
        {
            // The trailing server argument is fixed to false, while enforce and mCleanup are
            // passed as given.
            return managementApi.ProgramFileCvdDiff(biId, addedAppLayers, removedAppLayers, cvdIds, collectionIds, enforce, mCleanup, false);
        }

        public byte[] ProgramFileDeviceDiff(ImageIdentifier biId, IList<ImageIdentifier> addedAppLayers, IList<ImageIdentifier> removedAppLayers, IList<ContainerId> deviceIds)
        {
            return managementApi.ProgramFileDeviceDiff(biId, addedAppLayers, removedAppLayers, deviceIds);
        }

        public byte[] ProgramFileBIDiff(ImageIdentifier biId, IList<ImageIdentifier> biIds)
        {
            return managementApi.ProgramFileBiDiff(biId, biIds);
        }

        public IList<ExtendedArchiveInfo> GetCVDArchives(PvdId pvdId)
        {
            return managementApi.GetCvdArchives(pvdId);
        }

        public TaskInfo RevertCvd(PvdId pvdId, ExtendedArchiveInfo archiveInfo, DomainInfo domainInfo, bool systemOnly, bool allowDecrypted)
        {
            return managementApi.RevertCvd(pvdId, archiveInfo, domainInfo, systemOnly, allowDecrypted);
        }

        public DesktopPolicy GetFactoryPolicyContent()
        {
            return managementApi.GetFactoryPolicyContent();
        }

        public void SetAsDefaultBIRules(BIRulesId biRulesId)
        {
            managementApi.SetAsDefaultRules(biRulesId);
        }

        public AssignmentAndDriveCompatibilityValidationResult ValidateRestore(ContainerId containerId)
        {
            return managementApi.ValidateRestore(containerId);
        }

        public AssignmentAndDriveCompatibilityValidationResult ValidateRevert(ExtendedArchiveInfo archiveInfo, ContainerId containerId, bool systemOnly, DomainInfo domainInfo)
        {
            // The server method takes domainInfo before systemOnly, the reverse of this method's
            // parameter order.
            return managementApi.ValidateRevert(archiveInfo, containerId, domainInfo, systemOnly);
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateBIAssignment(IList<PvdId> pvds,ImageIdentifier biIdentifier)
        {
            // Chains to ValidateBILayersAssignment with an empty layer list, which adds an empty
            // removed list, so the call ends at ValidateLayersAssignment with no added or removed
            // layers.
            return ValidateBILayersAssignment(pvds, biIdentifier, new List<ImageIdentifier>());
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateBILayersAssignment(IList<PvdId> pvds, ImageIdentifier biIdentifier, IList<ImageIdentifier> layerIdentifiers)
        {
            // Treats the given layers as added and supplies an empty removed list.
            return ValidateLayersAssignment(pvds, biIdentifier, layerIdentifiers, new List<ImageIdentifier>());
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateLayersAssignment(IList<PvdId> pvds, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedlayerIdentifiers, IList<ImageIdentifier> removedlayerIdentifiers)
        {
            // All three validation overloads above end here, with the trailing server argument
            // fixed to false.
            return managementApi.ValidateLayersAssignment(pvds, biIdentifier, addedlayerIdentifiers, removedlayerIdentifiers, false);
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateMigration(IList<PvdId> pvds, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers, DomainInfo domainInfo)
        {
            // Maps every CVD id to the same DomainInfo. ToDictionary throws ArgumentException if
            // pvds holds the same id twice, before any server call is made.
            IDictionary<PvdId, DomainInfo> migrationValidationParams = pvds.ToDictionary(key => key, val => domainInfo);

            return managementApi.ValidateMigration(migrationValidationParams, biIdentifier, appLayerIdentifiers);
        }

        public void AddBIRules(BiRules biRules, string name, string description)
        {
            managementApi.AddBiRules(biRules, name, description);
        }

        public void RemoveBIRules(IList<BIRulesId> biRulesIds)
        {
            managementApi.RemoveBiRules(biRulesIds);
        }

        public BiRules GetBIRulesContent(BIRulesId biRulesId)
        {
            return managementApi.GetBiRulesContent(biRulesId);
        }

        public void UpdateBIRulesInfo(BIRulesId biRulesId, string name, string description)
        {
            managementApi.UpdateBiRulesInfo(biRulesId, name, description);
        }

        public TaskInfo TestBIRulesDraft(BIRulesId biRulesId, PvdId pvdId, ImageIdentifier baseImageIdentifier)
        {
            // Passes an empty layer identifier array, because this wrapper takes no layers from
            // its caller.
            return managementApi.TestBiRulesDraft(biRulesId, pvdId, baseImageIdentifier, new ImageIdentifier[] { });
        }

        public int CountBaseImagePvds(int baseImageId)
        {
            return managementApi.CountBaseImagePvds(baseImageId);
        }

        public int CountCollectionElements(CollectionId collectionId)
        {
            return managementApi.CountCollectionElements(collectionId);
        }

        public IList<BaseImageInfo> GetBIVersionsByName(string name)
        {
            return managementApi.GetBiVersionsByName(name);
        }

        public void AssignContainerToNewCvd(IList<ContainerId> containerIds, PolicyIdentifier policyIdentifier, ImageIdentifier biIdentifier, IList<ImageIdentifier> layers, int volumeId)
        {
            managementApi.AssignContainerToNewCvd(containerIds, policyIdentifier, biIdentifier, layers, volumeId);
        }

        public void AssignContainerToNewReferenceCvd(IList<ContainerId> containerIds, PolicyIdentifier policyIdentifier, ImageIdentifier biIdentifier, IList<ImageIdentifier> layers, int volumeId)
        {
            managementApi.AssignContainerToNewReferenceCvd(containerIds, policyIdentifier, biIdentifier, layers, volumeId);
        }

        public TaskInfo EnforceBIToReference(IList<PvdId> okList, bool mCleanup, IList<PvdId> blocked)
        {
            // Forwarded in the same order: the ok list, then the cleanup flag, then the blocked
            // list.
            return managementApi.EnforceBaseImageToReference(okList, mCleanup, blocked);
        }

        public bool ChangeCollections(PvdId pvdId, IList<CollectionId> removeFrom, IList<CollectionId> addTo)
        {
            return managementApi.ChangeCollections(pvdId, removeFrom, addTo);
        }

        public void CancelPendingLayers(IList<ManagementCvdInfo> pvds)
        {
            // Only the ids reach the server, and the rest of each ManagementCvdInfo is ignored.
            var pvdIds = pvds.Select(p => p.PvdId).ToList();
            managementApi.CancelPendingLayers(pvdIds);
        }

        public void EnableBranchReflector(IList<ContainerId> containers, bool enabled)
        {
            managementApi.EnableBranchReflector(containers, enabled);
        }

        public IList<ContainerInfo> GetPotentialBranchReflectors(ContainerId deviceId)
        {
            return managementApi.GetPotentialBranchReflectors(deviceId);
        }

        public void PauseBranchReflector(IList<ContainerId> containers, bool paused)
        {
            managementApi.PauseBranchReflector(containers, paused);
        }

        public void SetMaxConnections(int id, int connections)
        {
            managementApi.SetMaxConnections(id, connections);
        }

        public void ConfigureBranchReflector(ContainerId id, int connections, int cacheSizeInMb, string[] subnets, string cacheDrive)
        {
            managementApi.ConfigureBranchReflector(id, connections, cacheSizeInMb, subnets, cacheDrive);
        }

        public void AddVolume(string name, string path, string description)
        {
            managementApi.AddVolume(name, path, description);
        }

        public void EditVolume(int id, string name, string path, string description)
        {
            // Forwards to the server's UpdateVolumeInfo with the id first.
            managementApi.UpdateVolumeInfo(id, name, path, description);
        }

        public void MountVolume(IList<int> volumeIds)
        {
            // Maps to the plural MountVolumes with the full id list.
            managementApi.MountVolumes(volumeIds);
        }

        public void SetVolumeUserState(IList<int> volumeIds, VolumeUserState state)
        {
            managementApi.SetVolumeUserState(volumeIds, state);
        }

        public void StartStopServer(IList<int> serverId, bool start)
        {
            managementApi.StartStopServer(serverId, start);
        }

        public void RemoveServers(IList<int> serverIds)
        {
            managementApi.RemoveServers(serverIds);
        }

        public void RemoveGatewayServers(IList<int> gatewayServerIds)
        {
            managementApi.RemoveGatewayServers(gatewayServerIds);
        }

        public void UpdateGatewayStatus(GatewayServerNode node)
        {
            managementApi.UpdateGatewayStatus(node);
        }

        public AdData ListAdData()
        {
            return managementApi.ListAdData();
        }

        public IList<AdGroupInfo> ListAdGroups(ContainerId containerId)
        {
            return managementApi.ListAdGroups(containerId);
        }

        public void RemoveVolumes(IList<int> volumeIds)
        {
            managementApi.RemoveVolumes(volumeIds);
        }

        public IList<ValidationProblem> ValidateForceRemoveVolume(int volumeId)
        {
            return managementApi.ValidateForceRemoveVolume(volumeId);
        }

        public void ForceRemoveVolume(int volumeId)
        {
            managementApi.ForceRemoveVolume(volumeId);
        }

        public void UnmountVolumes(IList<int> volumeIds)
        {
            managementApi.UnmountVolumes(volumeIds);
        }

        public void MoveCVDVolume(IList<PvdId> pvdIds, int volume)
        {
            managementApi.MoveCvdVolume(pvdIds, volume);
        }

        public TaskInfo ArchiveCvd(IList<PvdId> ids)
        {
            return managementApi.ArchiveCvd(ids);
        }

        public TaskInfo ArchiveReferenceCvd(IList<PvdId> ids)
        {
            return managementApi.ArchiveReferenceCvd(ids);
        }

        public Dictionary<string, string> GetConfigParams()
        {
            return managementApi.GetConfigParams();
        }

        public IList<ValidationProblem> SetConfigParams(Dictionary<string, string> configParams)
        {
            return managementApi.SetConfigParams(configParams);
        }

        public LicenseInfo GetLicenseInfo()
        {
            return managementApi.GetLicenseInfo();
        }

        public TaskInfo CreateReferenceCVDFromBI(ImageIdentifier baseImageIdentifier, ContainerId containerId, PolicyIdentifier policyIdentifier)
        {
            return managementApi.CreateReferenceCvdFromBi(baseImageIdentifier, containerId, policyIdentifier);
        }

        public AssignmentAndDriveCompatibilityValidationResult ValidateCreateReferenceCvdFromBI(ContainerId containerId, ImageIdentifier baseImageIdentifier)
        {
            return managementApi.ValidateCreateReferenceCvdFromBi(containerId, baseImageIdentifier);
        }

        public void AllowNetworkOperations(IList<CollectionId> collections, bool allow)
        {
            // Collection overload. The list's element type picks it at compile time, and it calls
            // AllowCollectionNetworkOperations rather than AllowNetworkOperations.
            managementApi.AllowCollectionNetworkOperations(collections, allow);
        }

        public void WakeupContainer(IList<CollectionId> collections, bool markUploadNow)
        {
            // Collection overload of WakeupContainer, going to WakeUpCollection on the server.
            managementApi.WakeUpCollection(collections, markUploadNow);
        }

        public byte[] GetReportContent(ReportId reportId, ReportFormat reportFormat)
        {
            return managementApi.GetReportContent(reportId, reportFormat);
        }

        public ReportId GenerateServerStorageReport(string reportName, IList<int> volumeIds)
        {
            return managementApi.GenerateServerStorageReport(reportName, volumeIds);
        }

        public ReportId GenerateProgramFileCvdDiff(string reportName, ImageIdentifier biId, IList<ImageIdentifier> addedLayerIdentifier, IList<ImageIdentifier> removedLayerIdentifier, IList<PvdId> cvdIds, IList<CollectionId> collectionIds)
        {
            // Maps to GenerateProgramFileCvdDiffReport, passing the report name first and the
            // remaining arguments in order.
            return managementApi.GenerateProgramFileCvdDiffReport(reportName, biId, addedLayerIdentifier, removedLayerIdentifier, cvdIds, collectionIds);
        }

        public ReportId GenerateModuleReport(string reportName, ImageIdentifier biId, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers, IList<PvdId> cvdIds, IList<CollectionId> collectionIds)
        {
            return managementApi.GenerateModuleReport(reportName, biId, addedLayerIdentifiers, removedLayerIdentifiers, cvdIds, collectionIds);
        }

        public ReportId GenerateDeviceHardwareReport(string reportName, IList<PvdId> cvdIds, IList<CollectionId> collectionIds)
        {
            return managementApi.GenerateDeviceHardwareReport(reportName, cvdIds, collectionIds);
        }

        public ReportId GenerateCvdIntegrityReport(string reportName, PvdId cvdId, CvdIntegrityMode integrityMode)
        {
            return managementApi.GenerateCvdIntegrityReport(reportName, cvdId, integrityMode);
        }

        public void DeleteReports(IList<ReportId> reportsId)
        {
            managementApi.DeleteReports(reportsId);
        }


        public IList<ContainerInfo> GetContainers(IList<ContainerId> containerIds)
        {
            return managementApi.GetContainers(containerIds);
        }

        public void UpdateCvdComment(PvdId cvdId, string comment)
        {
            managementApi.UpdateCvdComment(cvdId, comment);
        }

        public TaskInfo ImportDrivers(string path, FolderId folderId, bool keepStructure)
        {
            return managementApi.ImportDrivers(path, folderId, keepStructure);
        }

        public FolderId AddFolder(string name, FolderId parent)
        {
            return managementApi.AddFolder(name, parent);
        }

        private IQueryPage<DriverInfo> NextDrivers(ConsolePageProperties pageproperties, FolderId folderid)
        {
            // Folder-scoped overload of NextDrivers. The folder id goes first to
            // NextFolderDrivers, followed by the converted page properties.
            return managementApi.NextFolderDrivers(folderid, ToPageProperties(pageproperties));
        }

        public bool RemoveFolder(FolderId id)
        {
            return managementApi.RemoveFolder(id);
        }

        public void RenameFolder(FolderId id, string name)
        {
            managementApi.RenameFolder(id, name);
        }

        public void AddDriversToFolder(FolderId id, IList<DriverId> drivers)
        {
            managementApi.AddDriversToFolder(id, drivers);
        }

        public void RemoveDriversFromFolder(FolderId id, IList<DriverId> drivers)
        {
            managementApi.RemoveDriversFromFolder(id, drivers);
        }

        public void DeleteDrivers(IList<DriverId> driverIds)
        {
            managementApi.DeleteDrivers(driverIds);
        }

        public LicenseInfo UpdateLicense(byte[] data)
        {
            return managementApi.UpdateLicense(data);
        }

        public LicenseInfo UpdateLicenseSerial(string serial)
        {
            return managementApi.UpdateLicenseSerial(serial);
        }

        public LicenseInfo GetLicenseContent(byte[] data)
        {
            return managementApi.GetLicenseContent(data);
        }

        public LicenseInfo GetLicenseSerialContent(string serial)
        {
            // Maps to the server's GetSerialContent with the serial unchanged.
            return managementApi.GetSerialContent(serial);
        }

        public ProfileId AddProfile(string name, string description, FilterExpression filterExpression, IList<FolderId> folderIds)
        {
            return managementApi.AddProfile(name, description, filterExpression, folderIds);
        }

        public void UpdateProfileInfo(ProfileId profileId, string name, string description)
        {
            managementApi.UpdateProfileInfo(profileId, name, description);
        }

        public void UpdateProfileFolders(ProfileId profileId, IList<FolderId> folderIds)
        {
            managementApi.UpdateProfileFolders(profileId, folderIds);
        }

        public void UpdateProfileFilter(ProfileId profileId, FilterExpression filterExpression)
        {
            managementApi.UpdateProfileFilter(profileId, filterExpression);
        }

        public void CancelTasks(IList<TaskId> taskIds)
        {
            managementApi.CancelTasks(taskIds);
        }

        public void PauseTasks(IList<TaskId> taskIds)
        {
            managementApi.PauseTasks(taskIds);
        }

        public void ResumeTasks(IList<TaskId> taskIds)
        {
            managementApi.ResumeTasks(taskIds);
        }

        public IList<VolumeWithCvdCount> GetVolumes(IList<int> ids)
        {
            // Also the item loader for CreateVolumesQuery.
            return managementApi.GetVolumes(ids);
        }

        public TaskInfo MoveServiceFiles(int volumeId)
        {
            return managementApi.MoveServiceFiles(volumeId);
        }
        public void RemoveProfiles(IList<ProfileId> profileIds)
        {
            managementApi.RemoveProfiles(profileIds);
        }

        public void CancelLayerAssignments(IList<long> assignments)
        {
            managementApi.CancelLayerAssignments(assignments);
        }

        public ContainerDriverInfo GetContainerProfileInfo(ContainerId id)
        {
            return managementApi.GetContainerProfileInfo(id);
        }

        public void SetDriverEnabled(IList<DriverId> driverIds, bool enabled)
        {
            managementApi.SetDriverEnabled(driverIds, enabled);
        }

        public void SetSslParameters(int serverId, bool useSslTransport, int serverBindPort,
                                     string findCertificateBySubjectName, string findCertificateByIssuerName)
        {
            // All five SSL settings are forwarded in order for the given server id.
            managementApi.SetSslParameters(serverId, useSslTransport, serverBindPort, findCertificateBySubjectName,
                                           findCertificateByIssuerName);
        }

        public void CollectSysReports(IList<ContainerId> containerIds, SysreportCollectionInfo sysreportCollectionInfo)
        {
            // Builds a new SysreportCollectionInfo with the same type, destination, address and
            // user name, but with the password passed through Scramble. The caller's object is not
            // modified.
            var scrambledInfo = new SysreportCollectionInfo(sysreportCollectionInfo.SysreportType,
                                                            sysreportCollectionInfo.Destination,
                                                            sysreportCollectionInfo.RemoteAddress,
                                                            sysreportCollectionInfo.UserName,
                                                            Scramble(sysreportCollectionInfo.Password));

            // The server receives only the copy that carries the scrambled password.
            managementApi.CollectSysReports(containerIds, scrambledInfo);
        }

        public void SetDriverLibrary(IList<PvdId> pvdIds)
        {
            managementApi.SetDriverLibrary(pvdIds);
        }
        
        public void SetDriverLibraryForReference(IList<PvdId> pvdIds)
        {
            managementApi.SetDriverLibraryForReference(pvdIds);
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateSetDriverLibrary(IList<PvdId> pvdIds)
        {
            return managementApi.ValidateSetDriverLibrary(pvdIds);
        }

        public IList<ValidationProblem> ValidateDomainCredentials(string user, string password)
        {
            return managementApi.ValidateDomainCredentials(user, password);
        }

        public void AllowWebAccess(IList<PvdId> pvdIds, bool allow)
        {
            managementApi.AllowWebAccess(pvdIds, allow);
        }

        public bool DriversExists()
        {
            // Requests page 0 with page size 1, an empty AND filter and a sort on driver class
            // name. Only TotalElements is read from the returned page.
            var properties = new PageProperties
                             {
                                 Filter = FilterExpressions.And(),
                                 SortDescription = new SortDescription(ElementProperties.DRIVER_CLASS_NAME, ElementsOrder.ASCENDING),
                                 PageIndex = 0,
                                 PageSize = 1
                             };
            // True when the server reports at least one driver. A TotalElements of 0 gives false.
            return managementApi.NextDrivers(properties).TotalElements > 0;
        }

        public IList<FolderInfo> ListProfileFolders(ProfileId profileId)
        {
            return managementApi.ListProfileFolders(profileId);
        }

        public IList<CvdUserBinding> ListCvdUsers(PvdId cvdId)
        {
            return managementApi.ListCvdUsers(cvdId);
        }

        public void UpdateCvdUser(PvdId cvdId, CvdUserBinding updatedBinding)
        {
            managementApi.UpdateCvdUser(cvdId, updatedBinding);
        }

        public void ApplyMigrationTasks(IList<TaskId> ids, bool onlyCompleted)
        {
            // Makes one server call per task id, in list order. If a call throws, later ids are
            // not applied while earlier ones stay applied.
            foreach (var id in ids)
            {
                managementApi.ApplyMigrationTask(id, onlyCompleted);
            }
        }

        public void ApplyMigrationAssignments(IList<long> ids, bool onlyCompleted)
        {
            // Unlike ApplyMigrationTasks, the whole id list goes to the server in one call.
            managementApi.ApplyMigrationAssignment(ids, onlyCompleted);
        }

        public void ApplyProvisioningAssignments(IList<long> ids, bool onlyCompleted)
        {
            managementApi.ApplyProvisioningAssignment(ids, onlyCompleted);
        }

        public TaskInfo BiLessRebase(ContainerId containerId, PvdId pvdId, DomainInfo domainInfo, bool allowDecrypted)
        {
            // The server's TaskInfo is returned, and the allowDecrypted flag passes through
            // unchanged.
            return managementApi.BiLessRebase(containerId, pvdId, domainInfo, allowDecrypted);
        }

        public AssignmentCompatibilityValidationResult ValidateCapture(ContainerId containerId, LayerType layerType)
        {
            // Maps to ValidateCaptureLayer, passing the layer type through.
            return managementApi.ValidateCaptureLayer(containerId, layerType);
        }

        public AssignmentAndDriveCompatibilityValidationResult ValidateBiLessRebase(ContainerId containerId, PvdId pvdId, DomainInfo domainInfo)
        {
            return managementApi.ValidateBiLessRebase(containerId, pvdId, domainInfo);
        }

        public AssignmentAndDriveCompatibilityValidationResult ValidateBiLessRebaseUOnly(ContainerId containerId, PvdId pvdId, DomainInfo domainInfo)
        {
            return managementApi.ValidateBiLessRebaseUOnly(containerId, pvdId, domainInfo);
        }

        public int UsmtStartImport()
        {
            // The other Usmt methods below each take an int sessionId. This class keeps no session
            // state between them and checks no call order.
            return managementApi.UsmtStartImport();
        }

        public int UsmtOpenFile(int sessionId, string path, byte[] data, bool isLast)
        {
            // The path, data chunk and isLast flag are forwarded as given, and the server's int
            // result goes back to the caller.
            return managementApi.UsmtOpenFile(sessionId, path, data, isLast);
        }

        public void UsmtTransferFileData(int sessionId, int fileId, byte[] data, bool isLast)
        {
            // Forwards each chunk with its isLast flag, and nothing is buffered or counted here.
            managementApi.UsmtTransferFileData(sessionId, fileId, data, isLast);
        }

        public void UsmtFinishImport(int sessionId)
        {
            managementApi.UsmtFinishImport(sessionId);
        }

        public void UsmtCancelImport(int sessionId)
        {
            managementApi.UsmtCancelImport(sessionId);
        }

        public UsmtInfo GetUsmtInfo(OSVersion osVersion)
        {
            return managementApi.GetUsmtInfo(osVersion);
        }

        public IList<LicenseKey> GetBILicenseKeys(ImageIdentifier biIdentifier)
        {
            return managementApi.GetBiLicenseKeys(biIdentifier);
        }

        public void SetBILicenseKeys(ImageIdentifier biIdentifier, IList<LicenseKey> keys)
        {
            managementApi.SetBiLicenseKeys(biIdentifier, keys);
        }

        public string[] GetBranchReflectorSubnets(ContainerId containerId)
        {
            return managementApi.GetBranchReflectorSubnets(containerId);
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateDeviceProvisioning(IList<ContainerId> containerIds, ImageIdentifier imageIdentifier, DomainInfo domainInfo)
        {
            return managementApi.ValidateDeviceProvisioning(containerIds, imageIdentifier, domainInfo);
        }
        public IList<AssignmentCompatibilityValidationResult> ValidateDeviceProvisioning(IList<ContainerId> containerIds, ImageIdentifier imageIdentifier,IList<ImageIdentifier> appLayerIdentifiers, DomainInfo domainInfo)
        {
            // Supplying app layer identifiers selects this overload, which goes to
            // ValidateBiWithAppLayersProvisioning.
            return managementApi.ValidateBiWithAppLayersProvisioning(containerIds, imageIdentifier, appLayerIdentifiers, domainInfo);
        }

        public AssignmentAndDriveCompatibilityValidationResult ValidateForceUploadPendingAssignmentDevice(ContainerId deviceId, PvdId cvdId)
        {
            return managementApi.ValidateForceUploadPendingAssignmentDevice(deviceId, cvdId);
        }

        public TaskInfo ForceUploadPendingAssignmentDevice(ContainerId deviceId, PvdId cvdId)
        {
            return managementApi.ForceUploadPendingAssignmentDevice(deviceId, cvdId);
        }

        public IList<BaseImageInfo> GetAppLayers(PvdId pvdId)
        {
            return managementApi.GetAppLayers(pvdId);
        }

        public IList<BaseImageInfo> GetAllEligibleAppLayers()
        {
             return managementApi.GetAllEligibleAppLayers();
        }

        public IList<BaseImageInfo> GetAppLayersForCollectionsAndCvds(IList<PvdId> cvdIds)
        {
            // Only CVD ids are passed, and the server method used is GetAppLayersForCvds.
            return managementApi.GetAppLayersForCvds(cvdIds);
        }

        public IList<BaseImageAssignedInfo> GetBiAssignedStatus(IList<PvdId> cvdIds)
        {
            return managementApi.GetBiAssignedStatus(cvdIds);
        }

        public TaskInfo UpgradeToThisAppLayer(IList<PvdId> ids, IList<PvdId> blockedIds, ImageIdentifier upgradeToThisAppLayer)
        {
            // The server method name is plural, and the single upgrade target is passed as given.
            return managementApi.UpgradeToThisAppLayers(ids, blockedIds, upgradeToThisAppLayer);
        }

        public TaskInfo UpgradeToThisAppLayerReferenceCvds(IList<PvdId> ids, IList<PvdId> blockedIds, ImageIdentifier upgradeToThisAppLayer)
        {
            return managementApi.UpgradeToThisAppLayersReferenceCvds(ids, blockedIds, upgradeToThisAppLayer);
        }

        /// <summary>
        /// Wraps the existing filter, if any, inside a new AND, so the archive condition is
        /// combined with it instead of replacing it. With no prior filter, the AND ends up holding
        /// only the archive condition. The object passed in is modified and also returned.
        /// </summary>
        private PageProperties AddArchiveFilter(PageProperties pageProperties, bool archivedOnly)
        {
            var newFilter = FilterExpressions.And();
            if (pageProperties.Filter != null)
            {
                newFilter.FilterExpressions.Add(pageProperties.Filter);
            }
            // Filter is reassigned before the condition is added, so the description lands on the
            // new AND and the wrapped inner filter stays unchanged.
            pageProperties.Filter = newFilter;
            // When archivedOnly is true the condition is an archive date (Neq null); when false it
            // is no archive date (Eq null). Every caller in this class passes false.
            pageProperties.Filter.FilterDescriptions.Add(new FilterDescription(ElementProperties.CVD_ARCHIVE_DATE, archivedOnly ? QueryFilterOperator.Neq : QueryFilterOperator.Eq, null));
            return pageProperties;
        }

        private string Scramble(string s)
        {
            // Null and empty strings are returned as they are, without creating a Scrambler, so an
            // empty password stays empty.
            if (string.IsNullOrEmpty(s))
            {
                return s;
            }
            // A new Scrambler is created on each call, and its output is what the server receives
            // in place of the password.
            return new Scrambler().Scramble(s);
        }

        #endregion
    }
}
