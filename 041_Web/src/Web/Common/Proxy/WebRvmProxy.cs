/*
 * Thin adapter that exposes the management API proxy to the web layer. Each method forwards its
 * arguments unchanged to the matching call on the injected IRvmApiProxy and returns that call's
 * result as is. Nothing here validates, caches, retries or catches exceptions, so errors from the
 * underlying proxy reach callers unchanged. Disposing this wrapper also disposes the injected
 * proxy.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.Events;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Web.Common.Proxy
{
    public class WebRvmProxy : IWebRvmProxy, IDisposable
    {
        /// <summary>
        /// Set once in the constructor and not checked for null; a null proxy would only fail at
        /// the first forwarded call.
        /// </summary>
        private readonly IRvmApiProxy proxy;

        public WebRvmProxy(IRvmApiProxy proxy) {
            this.proxy = proxy;
        }

        /// <summary>
        /// Disposes the injected proxy, so any other holder of that proxy must not use it
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            proxy.Dispose();
        }

        /// <summary>
        /// Paging state lives entirely in PageProperties and the returned page; this class keeps
        /// none between calls.
        /// </summary>
        public IQueryPage<RvmInstanceInfo> NextInstances(PageProperties pageProperties)
        {
            return proxy.NextInstances(pageProperties);
        }

        /// <summary>
        /// Unlike NextInstances and NextSourceVms, this method and NextEntitlements return the
        /// concrete QueryPage type rather than the interface.
        /// </summary>
        public QueryPage<RvmRestrictionWithEntitlementCount> NextRestrictions(PageProperties pageProperties)
        {
            return proxy.NextRestrictions(pageProperties);
        }

        public QueryPage<RvmEntitlementInfo> NextEntitlements(PageProperties pageProperties)
        {
            return proxy.NextEntitlements(pageProperties);
        }

        public IQueryPage<RvmSourceVm> NextSourceVms(PageProperties pageProperties)
        {
            return proxy.NextSourceVms(pageProperties);
        }

        public IQueryPage<ActiveDirectoryEntity> NextActiveDirectoryUsersAndGroups(PageProperties pageProperties)
        {
            return proxy.NextActiveDirectoryUsersAndGroups(pageProperties);
        }

        /// <summary>
        /// All four values go to the underlying proxy in one call; the update is not split into
        /// separate settings and status changes here.
        /// </summary>
        public RvmInstanceInfo UpdateInstance(Guid instanceId, RvmRestrictionSettings settings, RvmInstanceStatus status, ActiveDirectoryEntity user)
        {
            return proxy.UpdateInstance(instanceId, settings, status, user);
        }

        public IList<RvmInstanceInfo> UpdateMultipleInstances(RvmRestrictionSettingsMultipleInstances settings)
        {
            return proxy.UpdateMultipleInstances(settings);
        }

       public RvmEntitlementInfo GetEntitlementForUser(string userSid, Guid sourceVmId)
        {
            return proxy.GetEntitlementForUser(userSid, sourceVmId);
        }


        /// <summary>
        /// The fifteen arguments are forwarded by position in the same order. Several share a type
        /// (four strings, two bools, the two longs of the MAC range), so a swapped pair would still
        /// compile and would send wrong values without any error.
        /// </summary>
        public RvmEntitlementInfo CreateEntitlement(
            IList<ActiveDirectoryEntity> adEntities, Guid sourceVmId, Guid restrictionId,
            PolicyIdentifier policyIdentifier, ImageIdentifier baseLayer, IList<ImageIdentifier> appLayers, DomainInfo domainInfo,
            string name, string url, string policyNames, string certTemplate, bool rootCaCerts, bool reuse, long macAddressRangeStart, long macAddressRangeEnd) 
        {

            return proxy.CreateEntitlement(adEntities, sourceVmId, restrictionId, policyIdentifier, baseLayer, appLayers, domainInfo, name, url, policyNames, certTemplate, rootCaCerts, reuse, macAddressRangeStart, macAddressRangeEnd);
        }

        public RvmSourceVm CreateSourceVm(RvmSourceVm sourceVm)
        {
            return proxy.CreateSourceVm(sourceVm);
        }

        public RvmRestriction CreateRestriction(RvmRestriction restriction)
        {
            return proxy.CreateRestriction(restriction);
        }

        public RvmRestriction GetRestriction(Guid id)
        {
            return proxy.GetRestriction(id);
        }

        /// <summary>
        /// A null restrictionId is passed through as null; no default is substituted.
        /// </summary>
        public IList<RvmUsbRestriction> GetPolicyUsbRestrictions(long? restrictionId)
        {
            return proxy.GetPolicyUsbRestrictions(restrictionId);
        }

        public IList<RvmUsbRestriction> GetInstanceUsbRestrictions(long? instanceId)
        {
            return proxy.GetInstanceUsbRestrictions(instanceId);
        }

        public IList<RvmInstanceInfo> ChangePolicy(Guid policyGuid, IList<Guid> guids)
        {
            return proxy.ChangePolicy(policyGuid, guids);
        }

        public RvmRestrictionSettings RegisterInstance(string userSid, Guid entitlementId, Guid instanceVmId)
        {
            return proxy.RegisterInstance(userSid, entitlementId, instanceVmId);
        }

        /// <summary>
        /// Forwards to GetSourceVmsForUser, whose name differs in casing, and returns entitlement
        /// info just as that call does.
        /// </summary>
        public IEnumerable<RvmEntitlementInfo> GetSourceVMsForUser(string userSid)
        {
           return proxy.GetSourceVmsForUser(userSid);
        }

        public RvmInstanceInfo GetInstance(Guid instanceId)
        {
            return proxy.GetInstance(instanceId);
        }

        /// <summary>
        /// Bulk operations identify instances by long ids, while single-instance operations use
        /// Guids. Lockout and wipe also pass the acting user name, and reactivation does not.
        /// </summary>
        public IList<RvmInstanceInfo> LockoutInstances(IList<long> instancesIds, string user)
        {
            return proxy.LockoutInstances(instancesIds, user);
        }

        public IList<RvmInstanceInfo> ReactivateInstances(IList<long> instancesIds)
        {
            return proxy.ReactivateInstances(instancesIds);
        }

        public RvmInstanceInfo ReactivateInstance(Guid instanceId)
        {
            return proxy.ReactivateInstance(instanceId);
        }

        public IList<RvmInstanceInfo> WipeInstances(IList<long> instancesIds, string user)
        {
            return proxy.WipeInstances(instancesIds, user);
        }

        public RvmEntitlementInfo GetEntitlement(Guid entitlementId)
        {
            return proxy.GetEntitlement(entitlementId);
        }

        /// <summary>
        /// The Guid parameter named entitlementId is forwarded unchanged to GetSourceVm; no mapping
        /// from entitlement to source VM happens here.
        /// </summary>
        public RvmSourceVm GetSourceVm(Guid entitlementId)
        {
            return proxy.GetSourceVm(entitlementId);
        }

        /// <summary>
        /// Here sourceVmId and restrictionId are nullable, unlike in CreateEntitlement, and layers
        /// are split into added and removed lists. All seventeen arguments keep the proxy call's
        /// positional order.
        /// </summary>
        public RvmEntitlementInfo UpdateEntitlement(
            Guid entitlementId, IList<ActiveDirectoryEntity> adEntities, Guid? sourceVmId, Guid? restrictionId,
            PolicyIdentifier policyIdentifier, ImageIdentifier baseLayer, IList<ImageIdentifier> addedLayers,
            IList<ImageIdentifier> removedLayers, DomainInfo domainInfo, string name, 
            string url, string policyNames, string certTemplate, bool rootCaCerts, bool reuse, long macAddressRangeStart, long macAddressRangeEnd)
        {
            return proxy.UpdateEntitlement(entitlementId, adEntities, sourceVmId, restrictionId, policyIdentifier, baseLayer,
                addedLayers, removedLayers, domainInfo, name, url, policyNames, certTemplate, rootCaCerts, reuse, macAddressRangeStart, macAddressRangeEnd);
        }

        public void DeleteSourceVm(Guid sourceVmId)
        {
            proxy.DeleteSourceVm(sourceVmId);
        }

        public RvmSourceVm UpdateSourceVm(RvmSourceVm sourceVm)
        {
            return proxy.UpdateSourceVm(sourceVm);
        }

        public void DeleteEntitlements(IList<Guid> entitlementIds)
        {
            proxy.DeleteEntitlements(entitlementIds);
        }

        public void DeleteRestrictions(IList<Guid> restrictionIds)
        {
            proxy.DeleteRestrictions(restrictionIds);
        }

        public RvmRestriction UpdateRestriction(RvmRestriction restriction)
        {
            return proxy.UpdateRestriction(restriction);
        }

        /// <summary>
        /// Takes exactly the same parameter list as UpdateEntitlement and forwards it, in the same
        /// order, to DuplicateEntitlement.
        /// </summary>
        public RvmEntitlementInfo DuplicateEntitlement(
            Guid entitlementId, IList<ActiveDirectoryEntity> adEntities, Guid? sourceVmId, Guid? restrictionId,
            PolicyIdentifier policyIdentifier, ImageIdentifier baseLayer, IList<ImageIdentifier> addedLayers,
            IList<ImageIdentifier> removedLayers, DomainInfo domainInfo, string name, string url, string policyNames, string certTemplate, 
            bool rootCaCerts, bool reuse, long macAddressRangeStart, long macAddressRangeEnd)
        {
            return proxy.DuplicateEntitlement(entitlementId, adEntities, sourceVmId, restrictionId,
                policyIdentifier, baseLayer, addedLayers, removedLayers, domainInfo, name, 
                url, policyNames, certTemplate, rootCaCerts, reuse, macAddressRangeStart, macAddressRangeEnd);
        }

        /// <summary>
        /// DeleteInstance and ArchiveInstance each have bulk counterparts below that take long ids
        /// instead of a Guid.
        /// </summary>
        public void DeleteInstance(Guid id)
        {
            proxy.DeleteInstance(id);
        }

        public RvmInstanceInfo ArchiveInstance(Guid id)
        {
            return proxy.ArchiveInstance(id);
        }

        public void DeleteInstances(IList<long> instancesIds)
        {
            proxy.DeleteInstances(instancesIds);
        }

        public IList<RvmInstanceInfo> ArchiveInstances(IList<long> instancesIds)
        {
            return proxy.ArchiveInstances(instancesIds);
        }

        public MembershipInfo InstanceReady(Guid id)
        {
            return proxy.InstanceReady(id);
        }

        /// <summary>
        /// Returns nothing; whatever the underlying check does on a duplicate name, including
        /// throwing, reaches the caller unchanged.
        /// </summary>
        public void ValidateRvmEntitlementNameAlreadyExists(string name, string oldName, ServerEventMajorCode serverEventMajorCode)
        {
            proxy.ValidateRvmEntitlementNameAlreadyExists(name, oldName, serverEventMajorCode);
        }

        public AssignmentCompatibilityValidationResult ValidateLayersAssignmentToEntitlement(Guid sourceVmId, ImageIdentifier biIdentifier, IList<ImageIdentifier> layerIdentifiers)
        {
            return proxy.ValidateLayersAssignmentToEntitlement(sourceVmId, biIdentifier, layerIdentifiers);
        }

        public AssignmentCompatibilityValidationResult ValidateDomainInfoForEntitlement(DomainInfo domainInfo)
        {
            return proxy.ValidateDomainInfoForEntitlement(domainInfo);
        }

        /// <summary>
        /// The raw certificate file bytes are forwarded as given, and no parsing or size check
        /// happens here.
        /// </summary>
        public IList<Certificate> ImportCertificate(byte[] certificateFile)
        {
            return proxy.ImportCertificate(certificateFile);
        }

        public IList<Certificate> GetAllCertificates()
        {
                        return proxy.GetAllCertificates();
        }

        public IList<Certificate> GetCertificates(IList<long> certificateIds)
        {
                        return proxy.GetCertificates(certificateIds);
        }

        public void DeleteCertificates(IList<long> certificateIds)
        {
            proxy.DeleteCertificates(certificateIds);
        }

        /// <summary>
        /// Forwards to ValidateLdapPathExists, so the organizational unit is identified by its LDAP
        /// path.
        /// </summary>
        public void ValidateOrganizationalUnitExists(string ldapPath, ServerEventMajorCode serverEventMajorCode)
        {
            proxy.ValidateLdapPathExists(ldapPath, serverEventMajorCode);
        }

        /// <summary>
        /// entityId may be null, and info is passed on as the same dictionary reference.
        /// </summary>
        public void CeipRecord(string featureName, long? entityId, Dictionary<string, string> info)
        {
            proxy.CeipRecord(featureName, entityId, info);
        }

        public IEnumerable<string> GetAllOus()
        {
            return proxy.GetAllOus();
        }

        /// <summary>
        /// Unlike GetOu, updating the OU returns a compatibility validation result from the
        /// underlying call.
        /// </summary>
        public AssignmentCompatibilityValidationResult UpdateOu(string ou)
        {
            return proxy.UpdateOu(ou);
        }

        public string GetOu()
        {
            return proxy.GetOu();
        }

        public void DeleteInstanceKey(Guid guid)
        {
            proxy.DeleteInstanceKey(guid);
        }

        /// <summary>
        /// The key is forwarded in clear text exactly as given; it is not encrypted or transformed
        /// here.
        /// </summary>
        public void UpdateInstanceKey(Guid guid, string clearTextKey)
        {
            proxy.UpdateInstanceKey(guid, clearTextKey);
        }

        /// <summary>
        /// Pairs with UpdateInstanceKey and DeleteInstanceKey, all keyed by the same Guid.
        /// </summary>
        public string GetInstanceKey(Guid guid)
        {
            return proxy.GetInstanceKey(guid);
        }
    }
}
