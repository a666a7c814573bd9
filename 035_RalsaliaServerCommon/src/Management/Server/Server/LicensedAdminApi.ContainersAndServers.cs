/*
 * Every public method here is a thin front over InternalAdminApi: a PrincipalPermission role
 * demand guards it, it packs its parameters into an object array, and it hands Executor that array
 * plus a lambda calling the InternalAdminApi method of the same name. Provisioning, PVD removal
 * and event acknowledgement go through Executor.RunLicensed. Validation, lookups, paged queries,
 * projections and gateway registration and configuration go through RunNonLicensed. The methods
 * keep no state of their own beyond the InternalAdminApi and Executor members they share, so any
 * call may come in any order. ConfigureGatewayServer is the one exception to the lambda pattern:
 * it routes through a Wrapper so an out message can reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Security.Permissions;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server
{
    public partial class LicensedAdminApi : IAdminApi
    {
        /// <summary>
        /// The PrincipalPermission demand checks the current thread principal for the named role
        /// before the body runs, and throws a SecurityException if the role is missing. Changing a
        /// Role string here changes who may call the method, independently of Executor.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerCvds")]
        public TaskInfo BaseWithAppLayersProvisioning(IList<ContainerId> ids, IList<ContainerId> blocked,
                                                      ImageIdentifier biIdentifier,
                                                      IList<ImageIdentifier> appLayerIdentifiers,
                                                      PolicyIdentifier policyIdentifier, DomainInfo domainInfo,
                                                      int volumeId,
                                                      bool downloadOnly = false)
        {
            // The array is what Executor receives beside the lambda. The lambda captures the
            // parameters directly, so InternalAdminApi gets the variables themselves, not values
            // read back from this array.
            object[] args = { ids, blocked, biIdentifier, appLayerIdentifiers, policyIdentifier, domainInfo, volumeId };
            // Provisioning creates work, so it goes through RunLicensed. The TaskInfo that
            // Executor hands back is returned unchanged to the caller.
            return Executor.RunLicensed(() => InternalAdminApi.BaseWithAppLayersProvisioning(ids, blocked, biIdentifier, appLayerIdentifiers, policyIdentifier, domainInfo, volumeId, downloadOnly), args);
        }

        /// <summary>
        /// This variant takes a DomainInfo per device, paired with its ContainerId, in place of one
        /// DomainInfo shared by all ids. The rest of the inputs and the licensed path match
        /// BaseWithAppLayersProvisioning.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerCvds")]
        public TaskInfo BaseWithAppLayersAndDomainInfoProvisioning(IList<ContainerIdDomainInfoPair> devicePairs, IList<ContainerId> blocked,
                                                      ImageIdentifier biIdentifier,
                                                      IList<ImageIdentifier> appLayerIdentifiers,
                                                      PolicyIdentifier policyIdentifier,
                                                      int volumeId,
                                                      bool downloadOnly = false)
        {
            // Unlike BaseWithAppLayersProvisioning, this array includes downloadOnly alongside the
            // other parameters.
            object[] args = { devicePairs, blocked, biIdentifier, appLayerIdentifiers, policyIdentifier, volumeId, downloadOnly };
            return Executor.RunLicensed(() => InternalAdminApi.BaseWithAppLayersAndDomainInfoProvisioning(devicePairs, blocked, biIdentifier, appLayerIdentifiers, policyIdentifier, volumeId, downloadOnly), args);
        }

        /// <summary>
        /// Like BaseWithAppLayersProvisioning but with an extra LayerGroupId and no downloadOnly
        /// flag. Everything is forwarded in the same order to
        /// InternalAdminApi.LayerGroupProvisioning.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerCvds")]
        public TaskInfo LayerGroupProvisioning(IList<ContainerId> ids, IList<ContainerId> blocked,
                                               LayerGroupId layerGroupId, ImageIdentifier biIdentifier,
                                               IList<ImageIdentifier> appLayerIdentifiers,
                                               PolicyIdentifier policyIdentifier,
                                               DomainInfo domainInfo, int volumeId)
        {
            object[] args = { ids, blocked, layerGroupId, biIdentifier, appLayerIdentifiers, policyIdentifier, domainInfo, volumeId };
            return Executor.RunLicensed(() => InternalAdminApi.LayerGroupProvisioning(ids, blocked, layerGroupId, biIdentifier, appLayerIdentifiers, policyIdentifier, domainInfo, volumeId), args);
        }

        /// <summary>
        /// The validation methods only check compatibility and return a list of results, so they
        /// run on the non-licensed path even though most demand the same AdministerCvds role as
        /// provisioning. This one takes the layers being added and removed separately.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerCvds")]
        public IList<AssignmentCompatibilityValidationResult> ValidateLayersAssignment(IList<PvdId> pvds,
                                                                                       ImageIdentifier biIdentifier,
                                                                                       IList<ImageIdentifier> addedLayerIdentifiers,
                                                                                       IList<ImageIdentifier> removedLayerIdentifiers,
                                                                                       bool downloadOnly)
        {
            object[] args = { pvds, biIdentifier, addedLayerIdentifiers, removedLayerIdentifiers, downloadOnly };
            return Executor.RunNonLicensed(() => InternalAdminApi.ValidateLayersAssignment(pvds, biIdentifier, addedLayerIdentifiers, removedLayerIdentifiers, downloadOnly), args);
        }

        /// <summary>
        /// This validation demands SupportCvds rather than AdministerCvds, so support accounts can
        /// call it without administrative rights over CVDs.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "SupportCvds")]
        public IList<AssignmentCompatibilityValidationResult> ValidateBiEnforcement(IList<PvdId> pvds)
        {
            object[] args = { pvds };
            return Executor.RunNonLicensed(() => InternalAdminApi.ValidateBiEnforcement(pvds), args);
        }

        /// <summary>
        /// Validation is keyed by ContainerId here, where the other validations take PvdIds. The
        /// base image and layers are passed as they are.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerCvds")]
        public IList<AssignmentCompatibilityValidationResult> ValidateBiAssignmentForDevice(IList<ContainerId> containerIds,
                                                                                            ImageIdentifier biIdentifier,
                                                                                            IList<ImageIdentifier> layerIdentifiers)
        {
            object[] args = { containerIds, biIdentifier, layerIdentifiers };
            return Executor.RunNonLicensed(() => InternalAdminApi.ValidateBiAssignmentForDevice(containerIds, biIdentifier, layerIdentifiers), args);
        }

        /// <summary>
        /// Each dictionary key is a PvdId mapped to its target DomainInfo, so a PVD can appear at
        /// most once per call.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerCvds")]
        public IList<AssignmentCompatibilityValidationResult> ValidateMigration(IDictionary<PvdId, DomainInfo> migrationPairs,
                                                                                ImageIdentifier biIdentifier,
                                                                                IList<ImageIdentifier> appLayerIdentifiers)
        {
            object[] args = { migrationPairs, biIdentifier, appLayerIdentifiers};
            return Executor.RunNonLicensed(() => InternalAdminApi.ValidateMigration(migrationPairs, biIdentifier, appLayerIdentifiers), args);
        }

        /// <summary>
        /// Regular and reference CVD lookups demand different roles, ListCvds and
        /// ListReferenceCvds. Granting one does not grant the other.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
        public ManagementCvdInfo GetCvdInfo(PvdId pvdId)
        {
            object[] args = { pvdId };
            return Executor.RunNonLicensed(() => InternalAdminApi.GetCvdInfo(pvdId), args);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListReferenceCvds")]
        public ManagementCvdInfo GetReferenceCvdInfo(PvdId pvdId)
        {
            object[] args = { pvdId };
            return Executor.RunNonLicensed(() => InternalAdminApi.GetReferenceCvdInfo(pvdId), args);
        }

        /// <summary>
        /// The three container lookups below share the ListDevices role and differ only in which
        /// InternalAdminApi getter they forward to.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListDevices")]
        public ContainerInfo GetContainerInfo(ContainerId containerId)
        {
            object[] args = { containerId };
            return Executor.RunNonLicensed(() => InternalAdminApi.GetContainerInfo(containerId), args);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListDevices")]
        public ContainerCharacteristics GetContainerCharacteristics(ContainerId containerId)
        {
            object[] args = { containerId };
            return Executor.RunNonLicensed(() => InternalAdminApi.GetContainerCharacteristics(containerId), args);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListDevices")]
        public AgentInformation GetContainerAgentInfo(ContainerId containerId)
        {
            object[] args = { containerId };
            return Executor.RunNonLicensed(() => InternalAdminApi.GetContainerAgentInfo(containerId), args);
        }

        /// <summary>
        /// Removal returns a list of TaskInfo, one per started task, rather than the single
        /// TaskInfo the provisioning methods return. It uses the licensed path.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerCvds")]
        public IList<TaskInfo> RemovePvds(IList<PvdId> pvdIds)
        {
            object[] args = { pvdIds };
            return Executor.RunLicensed(() => InternalAdminApi.RemovePvds(pvdIds), args);
        }

        /// <summary>
        /// Reference PVD removal mirrors RemovePvds but demands AdministerReferenceCvds.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerReferenceCvds")]
        public IList<TaskInfo> RemoveReferencePvds(IList<PvdId> pvdIds)
        {
            object[] args = { pvdIds };
            return Executor.RunLicensed(() => InternalAdminApi.RemoveReferencePvds(pvdIds), args);
        }

        /// <summary>
        /// AckEvents returns nothing to the caller, yet still goes through RunLicensed. The ack
        /// flag is forwarded unchanged together with the event ids.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerEvents")]
        public void AckEvents(IList<EventId> ids, bool ack)
        {
            object[] args = { ids, ack };
            Executor.RunLicensed(() => InternalAdminApi.AckEvents(ids, ack), args);
        }

        /// <summary>
        /// The paged query methods take a PageProperties and return a QueryPage. The paging state
        /// lives in those objects and in InternalAdminApi, not in this class.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListDevices")]
        public QueryPage<ContainerInfo> NextContainers(ContainerType type, PageProperties pageProperties)
        {
            object[] args = { type, pageProperties };
            return Executor.RunNonLicensed(() => InternalAdminApi.NextContainers(type, pageProperties), args);
        }

        /// <summary>
        /// Same inputs as NextContainers plus a ContainerId, all passed through in this order to
        /// GetContainersPageOf.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListDevices")]
        public QueryPage<ContainerInfo> GetContainersPageOf(ContainerType type, PageProperties pageProperties, ContainerId containerId)
        {
            object[] args = { type, pageProperties, containerId };
            return Executor.RunNonLicensed(() => InternalAdminApi.GetContainersPageOf(type, pageProperties, containerId), args);
        }

        /// <summary>
        /// The list-by-id lookups that follow take explicit id lists rather than page properties
        /// and return plain lists.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListDevices")]
        public IList<ContainerInfo> GetContainers(IList<ContainerId> containerIds)
        {
            object[] args = { containerIds };
            return Executor.RunNonLicensed(() => InternalAdminApi.GetContainers(containerIds), args);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListEvents")]
        public QueryPage<EventInfo> NextEvents(PageProperties pageProperties)
        {
            object[] args = { pageProperties };
            return Executor.RunNonLicensed(() => InternalAdminApi.NextEvents(pageProperties), args);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListEvents")]
        public QueryPage<AuditEventInfo> NextAuditEvents(PageProperties pageProperties)
        {
            object[] args = { pageProperties };
            return Executor.RunNonLicensed(() => InternalAdminApi.NextAuditEvents(pageProperties), args);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListEvents")]
        public IList<EventInfo> GetEvents(IList<EventId> eventIds)
        {
            object[] args = { eventIds };
            return Executor.RunNonLicensed(() => InternalAdminApi.GetEvents(eventIds), args);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListReports")]
        public QueryPage<ReportInfo> NextReports(PageProperties pageProperties)
        {
            object[] args = { pageProperties };
            return Executor.RunNonLicensed(() => InternalAdminApi.NextReports(pageProperties), args);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListReports")]
        public IList<ReportInfo> GetReports(IList<ReportId> reportIds)
        {
            object[] args = { reportIds };
            return Executor.RunNonLicensed(() => InternalAdminApi.GetReports(reportIds), args);
        }

        /// <summary>
        /// Servers, gateway servers and volumes are all listed under the ListLicense role, not
        /// ListDevices.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListLicense")]
        public QueryPage<ServerNode> NextServers(PageProperties pageProperties)
        {
            object[] args = { pageProperties };
            return Executor.RunNonLicensed(() => InternalAdminApi.NextServers(pageProperties), args);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListLicense")]
        public QueryPage<GatewayServerNode> NextGatewayServers(PageProperties pageProperties)
        {
            object[] args = { pageProperties };
            return Executor.RunNonLicensed(() => InternalAdminApi.NextGatewayServers(pageProperties), args);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListLicense")]
        public QueryPage<VolumeWithCvdCount> NextVolumes(PageProperties pageProperties)
        {
            object[] args = { pageProperties };
            return Executor.RunNonLicensed(() => InternalAdminApi.NextVolumes(pageProperties), args);
        }

        /// <summary>
        /// Server and gateway server ids are long values, while GetVolumes takes int ids.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListLicense")]
        public IList<ServerNode> GetServers(IList<long> serverIds)
        {
            object[] args = { serverIds };
            return Executor.RunNonLicensed(() => InternalAdminApi.GetServers(serverIds), args);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListLicense")]
        public IList<GatewayServerNode> GetGatewayServers(IList<long> gatewayServerIds)
        {
            object[] args = { gatewayServerIds };
            return Executor.RunNonLicensed(() => InternalAdminApi.GetGatewayServers(gatewayServerIds), args);
        }


        /// <summary>
        /// Registration demands AdministerLicense but runs on the non-licensed path. The int comes
        /// straight from InternalAdminApi.RegistGatewayServer.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
        public int RegistGatewayServer(GatewayServerNode node)
        {
            object[] args = { node };
            return Executor.RunNonLicensed(() => InternalAdminApi.RegistGatewayServer(node), args);
        }

        /// <summary>
        /// The result reports whether configuration succeeded, and message carries the text set by
        /// the configure step. Both come from the same Wrapper instance.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
        public Boolean ConfigureGatewayServer(
            GatewayServerNode node,
            out string message)
        {
            object[] args = { node };
            // C# forbids using an out parameter inside a lambda, so the call cannot be written
            // like the others. The Wrapper holds InternalAdminApi and the node, and exposes
            // Configure as a method group Executor can invoke.
            Wrapper wrapper = new Wrapper(InternalAdminApi, node);
            // The explicit bool type argument fixes which Executor overload takes the method group
            // wrapper.Configure.
            Boolean result = Executor.RunNonLicensed<bool>(wrapper.Configure, args);
            // This must run after the Executor call, since wrapper.message is only meaningful once
            // Configure has run. Reading it earlier would copy whatever the Wrapper held
            // beforehand.
            message = wrapper.message;
            return result;

        }
        [PrincipalPermission(SecurityAction.Demand, Role = "ListLicense")]
        public IList<VolumeWithCvdCount> GetVolumes(IList<int> ids)
        {
            object[] args = { ids };
            return Executor.RunNonLicensed(() => InternalAdminApi.GetVolumes(ids), args);
        }

        /// <summary>
        /// Transaction listing and the transaction and sub-transaction projections below share the
        /// ListTransactions role.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListTransactions")]
        public QueryPage<TransactionInfo> NextTransactions(PageProperties pageProperties)
        {
            object[] args = { pageProperties };
            return Executor.RunNonLicensed(() => InternalAdminApi.NextTransactions(pageProperties), args);
        }

        /// <summary>
        /// Projection queries return QueryProjectionsResult pages instead of typed info objects.
        /// Like the other paged queries, they take only PageProperties.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListTransactions")]
        public QueryPage<QueryProjectionsResult> GetTransactionProjections(PageProperties pageProperties)
        {
            object[] args = { pageProperties };
            return Executor.RunNonLicensed(() => InternalAdminApi.GetTransactionProjections(pageProperties), args);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListTransactions")]
        public QueryPage<QueryProjectionsResult> GetSubTransactionProjections(PageProperties pageProperties)
        {
            object[] args = { pageProperties };
            return Executor.RunNonLicensed(() => InternalAdminApi.GetSubTransactionProjections(pageProperties), args);
        }

        /// <summary>
        /// Assignment projections demand ListCvds, not ListTransactions, unlike the neighbouring
        /// projection queries.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
        public QueryPage<QueryProjectionsResult> GetAssignmentProjections(PageProperties pageProperties)
        {
            object[] args = { pageProperties };
            return Executor.RunNonLicensed(() => InternalAdminApi.GetAssignmentProjections(pageProperties), args);
        }

        /// <summary>
        /// hoursBack is forwarded as given alongside the page properties. This method applies no
        /// range check to it.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListTransactions")]
        public QueryPage<QueryProjectionsResult> GetDisconnectInfo(PageProperties pageProperties, int hoursBack)
        {
            object[] args = { pageProperties, hoursBack };
            return Executor.RunNonLicensed(() => InternalAdminApi.GetDisconnectInfo(pageProperties, hoursBack), args);
        }

        /// <summary>
        /// Event projections use the ListEvents role, the same as NextEvents and GetEvents.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListEvents")]
        public QueryPage<QueryProjectionsResult> GetEventProjections(PageProperties pageProperties)
        {
            object[] args = { pageProperties };
            return Executor.RunNonLicensed(() => InternalAdminApi.GetEventProjections(pageProperties), args);
        }

        /// <summary>
        /// Container projections take a ContainerType after the page properties, the reverse of the
        /// argument order in NextContainers.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListDevices")]
        public QueryPage<QueryProjectionsResult> GetContainerProjections(PageProperties pageProperties, ContainerType containerType)
        {
            object[] args = { pageProperties, containerType };
            return Executor.RunNonLicensed(() => InternalAdminApi.GetContainerProjections(pageProperties, containerType), args);
        }
    }
}
