/*
 * Exposes part of the administration API (queries and actions over cvds, pvds, policies, base
 * images, drivers, transactions, events and devices) by forwarding each call to InternalAdminApi.
 * Every method takes the same path. The PrincipalPermission attribute first demands a named role
 * from the current principal, and only if that succeeds does the body wrap the inner call in a
 * lambda. It then hands that lambda to Executor along with the call's arguments. The one real
 * choice each method makes is RunNonLicensed or RunLicensed: every void method here uses
 * RunLicensed, while most value-returning reads use RunNonLicensed.
 */
using System.Collections.Generic;
using System.Security.Permissions;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server
{
    // This class is a decorator for AdminApi class that adds License handling functionalities.
    public partial class LicensedAdminApi:IAdminApi
    {
        /// <summary>
        /// The role demand is checked before the body runs, so a caller whose principal is not in
        /// ListCvds gets a SecurityException and InternalAdminApi is never called.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
        public QueryPage<QueryProjectionsResult> GetCvdProjections(PageProperties pageProperties)
        {
            // The lambda defers the inner call so Executor decides when it runs; the same
            // pageProperties is also passed on its own as a trailing argument, separate from the
            // closure.
            return Executor.RunNonLicensed(() => InternalAdminApi.GetCvdProjections(pageProperties), pageProperties);
        }

        /// <summary>
        /// Transaction lookups by id share the ListTransactions role with the two sub-transaction
        /// reads further down.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListTransactions")]
        public IList<TransactionInfo> GetTransactions(IList<TransactionId> transactionIds)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.GetTransactions(transactionIds), transactionIds);
        }

        /// <summary>
        /// This paged read and the two by-id driver reads below all demand ListDriverStore, so one
        /// role grants the whole driver listing surface.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListDriverStore")]
        public QueryPage<DriverInfo> NextDrivers(PageProperties pageProperties)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.NextDrivers(pageProperties), pageProperties);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListDriverStore")]
        public IList<DriverInfo> GetDrivers(IList<DriverId> driverIds)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.GetDrivers(driverIds), driverIds);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListDriverStore")]
        public DriverInfo GetDriverInfo(DriverId driverId)
        {
            // A single id is forwarded as the only trailing argument, just as the lists are in the
            // multi-id variants.
            return Executor.RunNonLicensed(() => InternalAdminApi.GetDriverInfo(driverId), driverId);
        }

        /// <summary>
        /// Reading audit events needs ListEvents, the same role as GetEventException, while both
        /// delete methods require AdministerEvents.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListEvents")]
        public IList<AuditEventInfo> GetAuditEvents(IList<long> eventIds)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.GetAuditEvents(eventIds), eventIds);
        }

        /// <summary>
        /// Toggling network operations changes device state, so it runs through RunLicensed, and
        /// both the container list and the allow flag are forwarded as trailing arguments.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "SupportDevices")]
        public void AllowNetworkOperations(IList<ContainerId> containerId, bool allow)
        {
            Executor.RunLicensed(() => InternalAdminApi.AllowNetworkOperations(containerId, allow), containerId, allow);
        }

        /// <summary>
        /// Collection-level counterpart of AllowNetworkOperations, with the same SupportDevices
        /// role and the same RunLicensed path.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "SupportDevices")]
        public void AllowCollectionNetworkOperations(IList<CollectionId> collectionIds, bool allow)
        {
            Executor.RunLicensed(() => InternalAdminApi.AllowCollectionNetworkOperations(collectionIds, allow), collectionIds, allow);
        }

        /// <summary>
        /// Deleting by id needs AdministerEvents, a different role from the ListEvents role used to
        /// read events.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerEvents")]
        public void DeleteEvents(IList<EventId> ids)
        {
            Executor.RunLicensed(() => InternalAdminApi.DeleteEvents(ids), ids);
        }

        /// <summary>
        /// Returns the stored exception text for one event as a string through the non-licensed
        /// path.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListEvents")]
        public string GetEventException(EventId id)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.GetEventException(id), id);
        }

        /// <summary>
        /// Although this only pages through ids, it goes through RunLicensed, unlike the other
        /// paged reads in this class; changing it to RunNonLicensed would change which executor
        /// path guards it.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
        public QueryPage<PvdId> NextBiPreviousVersionCvdIds(ImageIdentifier baseImageIdentifier,
                                                            PageProperties pageProperties)
        {
            return Executor.RunLicensed(
                () => InternalAdminApi.NextBiPreviousVersionCvdIds(baseImageIdentifier, pageProperties),
                baseImageIdentifier, pageProperties);
        }

        /// <summary>
        /// Reference variant of the method above: same RunLicensed path, but it demands
        /// ListReferenceCvds instead of ListCvds.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListReferenceCvds")]
        public QueryPage<PvdId> NextBiPreviousVersionReferenceCvdIds(ImageIdentifier baseImageIdentifier,
                                                                     PageProperties pageProperties)
        {
            return Executor.RunLicensed(
                () => InternalAdminApi.NextBiPreviousVersionReferenceCvdIds(baseImageIdentifier, pageProperties),
                baseImageIdentifier, pageProperties);
        }


        /// <summary>
        /// Upgrading without reference cvds needs AdministerCvds; the variant below that includes
        /// them needs AdministerReferenceCvds, so the two roles gate the two scopes separately.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerCvds")]
        public void UpgradePolicy(PolicyIdentifier policyIdentifier)
        {
            Executor.RunLicensed(() => InternalAdminApi.UpgradePolicy(policyIdentifier), policyIdentifier);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerReferenceCvds")]
        public void UpgradePolicyIncludeReference(PolicyIdentifier policyIdentifier)
        {
            Executor.RunLicensed(() => InternalAdminApi.UpgradePolicyIncludeReference(policyIdentifier),
                                 policyIdentifier);
        }

        /// <summary>
        /// Both the numeric base image id and the version cap are forwarded as trailing arguments
        /// alongside the lambda.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListBaseImages")]
        public IList<BaseImageInfo> GetBiVersions(int biId, ImageVersion maxVersion)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.GetBiVersions(biId, maxVersion), biId, maxVersion);
        }

        /// <summary>
        /// BasePermission is the role demanded for status, so any authenticated admin holding it
        /// can poll the server state.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public MiniServerStatus GetServerStatus()
        {
            // The cast makes null the argument array itself rather than an array holding one null
            // element, since there are no arguments to forward.
            return Executor.RunNonLicensed(() => InternalAdminApi.GetServerStatus(), (object[])null);
        }

        /// <summary>
        /// Looks up the running task for one pvd under ListTasks rather than a cvd role.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListTasks")]
        public WorkTasks GetRunningCvdTask(PvdId pvdId)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.GetRunningCvdTask(pvdId), pvdId);
        }

        /// <summary>
        /// Lists policy versions up to maxVersion; the latest-version lookup below shares the
        /// ListPolicies role.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListPolicies")]
        public IList<PolicyInfo> GetPolicyVersions(int policyId, ImageVersion maxVersion)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.GetPolicyVersions(policyId, maxVersion), policyId, maxVersion);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListPolicies")]
        public ImageVersion GetLatestPolicyVersion(int policyId)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.GetLatestPolicyVersion(policyId), policyId);
        }

        /// <summary>
        /// Waking containers needs SupportDevices, while rebuilding the local cache below needs the
        /// separate AdministerDevices role.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "SupportDevices")]
        public void WakeUpContainer(IList<ContainerId> containerIds, bool resetUploadCounter)
        {
            // Only containerIds is passed as a trailing argument; resetUploadCounter reaches the
            // inner call solely through the lambda.
            Executor.RunLicensed(() => InternalAdminApi.WakeUpContainer(containerIds, resetUploadCounter), containerIds);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerDevices")]
        public void RebuildLocalCache(IList<ContainerId> containerIds)
        {
            Executor.RunLicensed(() => InternalAdminApi.RebuildLocalCache(containerIds), containerIds);
        }

        /// <summary>
        /// As with WakeUpContainer, resetUploadCounter is captured by the lambda but left out of
        /// the trailing arguments.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "SupportDevices")]
        public void WakeUpCollection(IList<CollectionId> collectionIds, bool resetUploadCounter)
        {
            Executor.RunLicensed(() => InternalAdminApi.WakeUpCollection(collectionIds, resetUploadCounter), collectionIds);
        }

        /// <summary>
        /// Takes page properties but returns a plain list rather than a QueryPage; the aggregated
        /// transaction id and the paging settings are both forwarded.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListTransactions")]
        public IList<SubTransactionInfo> NextSubTransactions(TransactionId aggregated, PageProperties pageProperties)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.NextSubTransactions(aggregated, pageProperties), aggregated, pageProperties);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListTransactions")]
        public IList<SubTransactionInfo> ListPvdSubTransactions(PvdId pvdId)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.ListPvdSubTransactions(pvdId), pvdId);
        }

        /// <summary>
        /// Filter-based deletion shares AdministerEvents with DeleteEvents and also runs through
        /// RunLicensed, so the filter expression itself is passed as the trailing argument.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerEvents")]
        public void DeleteEventsByFilter(FilterExpression filters)
        {
            Executor.RunLicensed(() => InternalAdminApi.DeleteEventsByFilter(filters), filters);
        }

        /// <summary>
        /// Demanding the Everyone role lets any principal in that role read its own permissions,
        /// which is the loosest demand in this class.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "Everyone")]
        public PermissionsListInfo GetPermissions()
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.GetPermissions(), (object[])null);
        }

        /// <summary>
        /// Paged and by-id policy reads both use ListPolicies and the non-licensed path.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListPolicies")]
        public QueryPage<PolicyInfo> NextPolicies(PageProperties pageProperties)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.NextPolicies(pageProperties), pageProperties);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListPolicies")]
        public IList<PolicyInfo> GetPolicies(IList<int> policyIds)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.GetPolicies(policyIds), policyIds);
        }

        /// <summary>
        /// Base image rule details are read under ListBiRules, either one page at a time or for an
        /// explicit list of ids.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListBiRules")]
        public QueryPage<BIRulesDetailsInfo> NextBiRulesDetails(PageProperties pageProperties)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.NextBiRulesDetails(pageProperties), pageProperties);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListBiRules")]
        public IList<BIRulesDetailsInfo> GetBiRulesDetailsList(IList<BIRulesId> biRulesIds)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.GetBiRulesDetailsList(biRulesIds), biRulesIds);
        }

        /// <summary>
        /// The pvd paging methods below split by role: plain and archived pvds use ListCvds, while
        /// reference pvds and the combined all-pvds queries demand ListReferenceCvds.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
        public QueryPage<ManagementCvdInfo> NextPvds(PageProperties pageProperties)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.NextPvds(pageProperties), pageProperties);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListBaseImages")]
        public QueryPage<CvdAppLayerInfo> NextCvdAppLayers(PageProperties pageProperties)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.NextCvdAppLayers(pageProperties), pageProperties);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
        public QueryPage<UserCvdQuickSearchInfo> NextCvds(PageProperties pageProperties)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.NextCvds(pageProperties), pageProperties);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
        public QueryPage<ManagementCvdInfo> NextArchivedPvds(PageProperties pageProperties)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.NextArchivedPvds(pageProperties), pageProperties);
        }

        /// <summary>
        /// Forwards both the paging settings and the pvd id, each as a trailing argument as well as
        /// through the lambda.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
        public QueryPage<ManagementCvdInfo> GetPvdsPageOf(PageProperties pageProperties, PvdId pvdId)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.GetPvdsPageOf(pageProperties, pvdId), pageProperties, pvdId);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListReferenceCvds")]
        public QueryPage<ManagementCvdInfo> NextReferencePvds(PageProperties pageProperties)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.NextReferencePvds(pageProperties), pageProperties);
        }

        /// <summary>
        /// Listing all pvds requires ListReferenceCvds, not ListCvds, so a caller with only
        /// ListCvds cannot use it.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListReferenceCvds")]
        public QueryPage<ManagementCvdInfo> NextAllPvds(PageProperties pageProperties)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.NextAllPvds(pageProperties), pageProperties);
        }

        /// <summary>
        /// Migration download statuses are read under ListCvds through the non-licensed path.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
        public QueryPage<CvdMigrationDownloadStatusInfo> NextCvdsMigrationDownloadOnlyStatuses(PageProperties pageProperties)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.NextCvdsMigrationDownloadOnlyStatuses(pageProperties), pageProperties);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListReferenceCvds")]
        public QueryPage<ManagementCvdInfo> GetReferencePvdsPageOf(PageProperties pageProperties, PvdId pvdId)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.GetReferencePvdsPageOf(pageProperties, pvdId), pageProperties, pvdId);
        }

        /// <summary>
        /// Like NextAllPvds, the all-pvds page lookup is gated by ListReferenceCvds.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListReferenceCvds")]
        public QueryPage<ManagementCvdInfo> GetAllPvdsPageOf(PageProperties pageProperties, PvdId pvdId)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.GetAllPvdsPageOf(pageProperties, pvdId), pageProperties, pvdId);
        }

        /// <summary>
        /// By-id reads are split by role too: GetPvds demands ListCvds and GetReferencePvds demands
        /// ListReferenceCvds.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
        public IList<ManagementCvdInfo> GetPvds(IList<PvdId> pvdIds)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.GetPvds(pvdIds), pvdIds);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListReferenceCvds")]
        public IList<ManagementCvdInfo> GetReferencePvds(IList<PvdId> pvdIds)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.GetReferencePvds(pvdIds), pvdIds);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
        public IList<CvdHistoryEventInfo> GetPvdHistory(PvdId pvdId, bool showSteadyStateTransactions, bool includeDebugEvents)
        {
            // All three flags go to the inner call through the lambda, but only pvdId and
            // showSteadyStateTransactions are passed as trailing arguments; includeDebugEvents is
            // not.
            return Executor.RunNonLicensed(() => InternalAdminApi.GetPvdHistory(pvdId, showSteadyStateTransactions, includeDebugEvents),
                pvdId, showSteadyStateTransactions);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListReferenceCvds")]
        public IList<CvdHistoryEventInfo> GetReferencePvdHistory(PvdId pvdId, bool showSteadyStateTransactions, bool includeDebugEvents)
        {
            // Mirrors GetPvdHistory for reference pvds, including leaving includeDebugEvents out
            // of the trailing arguments.
            return Executor.RunNonLicensed(() => InternalAdminApi.GetReferencePvdHistory(pvdId, showSteadyStateTransactions,includeDebugEvents),
                pvdId, showSteadyStateTransactions);
        }

        /// <summary>
        /// Base image pages are read under ListBaseImages, the same role as GetBiVersions and
        /// NextCvdAppLayers.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListBaseImages")]
        public QueryPage<BaseImageInfo> NextBIs(PageProperties pageProperties)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.NextBIs(pageProperties), pageProperties);
        }
    }
}
