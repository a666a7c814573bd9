/*
 * A client for a remote management service that builds a WCF channel from a named endpoint
 * configuration and relays calls through it. Each operation method passes its arguments unchanged
 * to the same-named operation on the inherited Channel and returns that result, so all checking,
 * paging and persistence happen on the service side. The only state is the channel held by the
 * ClientBase base and a static logger. Callers construct the proxy, make any number of calls, then
 * call Dispose, which closes the channel and logs, rather than throws, a failed close.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common
{
    /// <summary>
    /// Service errors and transport exceptions from any forwarded call reach the caller unchanged,
    /// because no operation method catches anything.
    /// </summary>
    public class RvmApiProxy : System.ServiceModel.ClientBase<IRvmApi>, IRvmApiProxy
    {
        /// <summary>
        /// Name of the client endpoint element that both constructors pass to ClientBase, so
        /// binding and contract settings come from application configuration under this name.
        /// </summary>
        private const string CONF_NAME = "RvmClientEndpoint";

        /// <summary>
        /// Shared by all instances; it is used only to record close failures in Dispose.
        /// </summary>
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (RvmApiProxy));

        /// <summary>
        /// Uses the endpoint configuration as is, including the address written in configuration.
        /// </summary>
        public RvmApiProxy() : base(CONF_NAME)
        {
        }

        /// <summary>
        /// Keeps the binding from the named configuration but replaces its address with the one
        /// given, which lets a caller target another host, for example the local one built by
        /// ConstructLocalAddress.
        /// </summary>
        public RvmApiProxy(string address) : base(CONF_NAME, new System.ServiceModel.EndpointAddress(address))
        {
        }

        /// <summary>
        /// Public Dispose that closes the channel but swallows any exception from Close, so a using
        /// block or cleanup path never fails because the channel could not be shut down cleanly.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Close();
            }
            catch (Exception e)
            {
                // Only the message is kept, at trace level; the exception itself goes no further.
                logger.TraceFormat("Error closing remote channel: {0}", e.Message);
            }
        }

        /// <summary>
        /// Static helper that hands the host name localhost to NetUtils to form the service
        /// address, meant to be passed to the address-taking constructor.
        /// </summary>
        public static string ConstructLocalAddress()
        {
            return NetUtils.ConstructRvmAddress("localhost");
        }

        /// <summary>
        /// No paging state is kept here; each call returns the single page the service produces for
        /// the given PageProperties.
        /// </summary>
        public QueryPage<RvmInstanceInfo> NextInstances(PageProperties pageProperties)
        {
            return Channel.NextInstances(pageProperties);
        }

        public QueryPage<RvmRestrictionWithEntitlementCount> NextRestrictions(PageProperties pageProperties)
        {
            return Channel.NextRestrictions(pageProperties);
        }

        /// <summary>
        /// Unlike NextRestrictions, this yields plain RvmRestriction items rather than ones
        /// carrying an entitlement count.
        /// </summary>
        public QueryPage<RvmRestriction> NextRvmRestrictions(PageProperties pageProperties)
        {
            return Channel.NextRvmRestrictions(pageProperties);
        }

        public QueryPage<RvmEntitlementInfo> NextEntitlements(PageProperties pageProperties)
        {
            return Channel.NextEntitlements(pageProperties);
        }

        public QueryPage<RvmSourceVm> NextSourceVms(PageProperties pageProperties)
        {
            return Channel.NextSourceVms(pageProperties);
        }

        public QueryPage<ActiveDirectoryEntity> NextActiveDirectoryUsersAndGroups(PageProperties pageProperties)
        {
            return Channel.NextActiveDirectoryUsersAndGroups(pageProperties);
        }

        /// <summary>
        /// All four arguments go to the service in one call, and the updated instance it returns is
        /// passed back.
        /// </summary>
        public RvmInstanceInfo UpdateInstance(Guid instanceId, RvmRestrictionSettings settings, RvmInstanceStatus status,
                                              ActiveDirectoryEntity user)
        {
            return Channel.UpdateInstance(instanceId, settings, status, user);
        }

        /// <summary>
        /// The settings object carries the target instances itself, so the service returns one
        /// updated record per instance it changed.
        /// </summary>
        public IList<RvmInstanceInfo> UpdateMultipleInstances(RvmRestrictionSettingsMultipleInstances settings)
        {
            return Channel.UpdateMultipleInstances(settings);
        }
        
        public RvmInstanceInfo UpdateInstanceDomainJoinBlob(Guid instanceId, string blob)
        {
            return Channel.UpdateInstanceDomainJoinBlob(instanceId, blob);
        }

        public RvmEntitlementInfo GetEntitlementForUser(string userSid, Guid sourceVmId)
        {
            return Channel.GetEntitlementForUser(userSid, sourceVmId);
        }

        /// <summary>
        /// The fifteen arguments pass through in the same order the contract declares them;
        /// reordering any of them here would send values to the wrong parameters, since several
        /// share a type (four strings, two bools, two longs).
        /// </summary>
        public RvmEntitlementInfo CreateEntitlement(IList<ActiveDirectoryEntity> adEntities, Guid sourceVmId, Guid restrictionId,
                                                    PolicyIdentifier policyIdentifier, ImageIdentifier baseLayer,
                                                    IList<ImageIdentifier> appLayers, DomainInfo domainInfo, string name,
                                                    string url, string policyNames, string certTemplate, bool rootCaCerts, bool reuse, long macAddressRangeStart, long macAddressRangeEnd)
        {
            return
                Channel.CreateEntitlement(adEntities, sourceVmId, restrictionId, policyIdentifier, baseLayer, appLayers, domainInfo,
                                          name, url, policyNames, certTemplate, rootCaCerts, reuse, macAddressRangeStart, macAddressRangeEnd);
        }

        public RvmSourceVm CreateSourceVm(RvmSourceVm sourceVm)
        {
            return Channel.CreateSourceVm(sourceVm);
        }

        public RvmRestriction CreateRestriction(RvmRestriction rvmRestriction)
        {
            return Channel.CreateRestriction(rvmRestriction);
        }

        /// <summary>
        /// A null id is not replaced with a default; it reaches the service as null.
        /// </summary>
        public IList<RvmUsbRestriction> GetPolicyUsbRestrictions(long? restrictionId)
        {
            return Channel.GetPolicyUsbRestrictions(restrictionId);
        }

        public IList<RvmUsbRestriction> GetInstanceUsbRestrictions(long? instanceId)
        {
            return Channel.GetInstanceUsbRestrictions(instanceId);
        }

        public IList<RvmInstanceInfo> ChangePolicy(Guid policyGuid, IList<Guid> guids)
        {
            return Channel.ChangePolicy(policyGuid, guids);
        }

        public RvmRestriction GetRestriction(Guid id)
        {
            return Channel.GetRestriction(id);
        }

        public IList<RvmEntitlementInfo> GetSourceVmsForUser(string userSid)
        {
            return Channel.GetSourceVmsForUser(userSid);
        }

        /// <summary>
        /// Returns the restriction settings the service assigns to the instance once it is
        /// registered for that user and entitlement.
        /// </summary>
        public RvmRestrictionSettings RegisterInstance(string userSid, Guid entitlementId, Guid instanceVmId)
        {
            return Channel.RegisterInstance(userSid, entitlementId, instanceVmId);
        }

        public RvmInstanceInfo GetInstance(Guid instanceId)
        {
            return Channel.GetInstance(instanceId);
        }

        /// <summary>
        /// Single-instance operations take a Guid, while the bulk forms below take lists of long
        /// ids, so a caller needs the matching identifier kind for each.
        /// </summary>
        public RvmInstanceInfo LockoutInstance(Guid instanceId, String user)
        {
            return Channel.LockoutInstance(instanceId, user);
        }

        /// <summary>
        /// The returned list holds whatever instance records the service sends back; this layer
        /// does not match them up with the ids passed in.
        /// </summary>
        public IList<RvmInstanceInfo> LockoutInstances(IList<long> instancesIds, String user)
        {
            return Channel.LockoutInstances(instancesIds, user);
        }

        public IList<RvmInstanceInfo> WipeInstances(IList<long> instancesIds, String user)
        {
            return Channel.WipeInstances(instancesIds, user);
        }

        public IList<RvmInstanceInfo> ReactivateInstances(IList<long> instancesIds)
        {
            return Channel.ReactivateInstances(instancesIds);
        }

        public RvmInstanceInfo ReactivateInstance(Guid instanceId)
        {
            return Channel.ReactivateInstance(instanceId);
        }

        /// <summary>
        /// Returns nothing, so success is only the absence of an exception from the call.
        /// </summary>
        public void DeleteInstance(Guid id)
        {
            Channel.DeleteInstance(id);
        }

        public void DeleteInstances(IList<long> instancesIds)
        {
            Channel.DeleteInstances(instancesIds);
        }

        public RvmInstanceInfo ArchiveInstance(Guid id)
        {
            return Channel.ArchiveInstance(id);
        }

        public IList<RvmInstanceInfo> ArchiveInstances(IList<long> instancesIds)
        {
            return Channel.ArchiveInstances(instancesIds);
        }

        public RvmEntitlementInfo GetEntitlement(Guid entitlementId)
        {
            return Channel.GetEntitlement(entitlementId);
        }

        /// <summary>
        /// The Guid is forwarded as given to the service's GetSourceVm operation.
        /// </summary>
        public RvmSourceVm GetSourceVm(Guid entitlementId)
        {
            return Channel.GetSourceVm(entitlementId);
        }

        /// <summary>
        /// Unlike CreateEntitlement, sourceVmId and restrictionId are nullable here and layer
        /// changes come as separate added and removed lists; nulls and empty lists go through
        /// unchanged.
        /// </summary>
        public RvmEntitlementInfo UpdateEntitlement(Guid entitlementId, IList<ActiveDirectoryEntity> adEntities,
                                                    Guid? sourceVmId, Guid? restrictionId, PolicyIdentifier policyIdentifier,
                                                    ImageIdentifier baseLayer, IList<ImageIdentifier> addedLayers,
                                                    IList<ImageIdentifier> removedLayers, DomainInfo domainInfo,
                                                    string name, string url, string policyNames, string certTemplate, bool rootCaCerts, bool reuse, long macAddressRangeStart, long macAddressRangeEnd)
        {
            return
                Channel.UpdateEntitlement(entitlementId, adEntities, sourceVmId, restrictionId, policyIdentifier, baseLayer,
                                          addedLayers, removedLayers, domainInfo, name, url, policyNames, certTemplate, rootCaCerts, reuse, macAddressRangeStart, macAddressRangeEnd);
        }

        public void DeleteSourceVm(Guid sourceVmId)
        {
            Channel.DeleteSourceVm(sourceVmId);
        }

        public RvmSourceVm UpdateSourceVm(RvmSourceVm sourceVm)
        {
            return Channel.UpdateSourceVm(sourceVm);
        }

        public void DeleteEntitlements(IList<Guid> entitlementIds)
        {
            Channel.DeleteEntitlements(entitlementIds);
        }

        public void DeleteRestrictions(IList<Guid> restrictionIds)
        {
            Channel.DeleteRestrictions(restrictionIds);
        }

        public RvmRestriction UpdateRestriction(RvmRestriction restriction)
        {
            return Channel.UpdateRestriction(restriction);
        }

        /// <summary>
        /// Takes the same argument set as UpdateEntitlement and forwards it in the same order to
        /// the service's duplicate operation.
        /// </summary>
        public RvmEntitlementInfo DuplicateEntitlement(Guid entitlementId, IList<ActiveDirectoryEntity> adEntities,
                                                       Guid? sourceVmId, Guid? restrictionId,
                                                       PolicyIdentifier policyIdentifier, ImageIdentifier baseLayer,
                                                       IList<ImageIdentifier> addedLayers,
                                                       IList<ImageIdentifier> removedLayers, DomainInfo domainInfo,
                                                       string name, string url, string policyNames, string certTemplate, bool rootCaCerts, bool reuse, long macAddressRangeStart, long macAddressRangeEnd)
        {
            return
                Channel.DuplicateEntitlement(entitlementId, adEntities, sourceVmId, restrictionId, policyIdentifier,
                                             baseLayer, addedLayers, removedLayers, domainInfo, name, url, policyNames, certTemplate, rootCaCerts, reuse, macAddressRangeStart, macAddressRangeEnd);
        }

        public MembershipInfo InstanceReady(Guid instanceId)
        {
            return Channel.InstanceReady(instanceId);
        }
        /// <summary>
        /// Has no return value, so any outcome of the check can reach the caller only as an
        /// exception; the major code travels with the request unchanged.
        /// </summary>
        public void ValidateRvmEntitlementNameAlreadyExists(String name, String oldName, ServerEventMajorCode serverEventMajorCode)
        {
            Channel.ValidateRvmEntitlementNameAlreadyExists(name, oldName, serverEventMajorCode);
        }

        /// <summary>
        /// Result comes back as a value object instead of an exception, so callers must inspect it
        /// themselves.
        /// </summary>
        public AssignmentCompatibilityValidationResult ValidateLayersAssignmentToEntitlement(Guid sourceVmId,
                                                                           ImageIdentifier biIdentifier,
                                                                           IList<ImageIdentifier> layerIdentifiers)
        {
            return Channel.ValidateLayersAssignmentToEntitlement(sourceVmId, biIdentifier, layerIdentifiers);
        }
        
        public AssignmentCompatibilityValidationResult ValidateDomainInfoForEntitlement(DomainInfo domainInfo)
        {
            return Channel.ValidateDomainInfoForEntitlement(domainInfo);
        }

        /// <summary>
        /// The raw file bytes go to the service in one message, and the list of certificates it
        /// produces is returned.
        /// </summary>
        public IList<Certificate> ImportCertificate(byte[] certificateFile)
        {
            return Channel.ImportCertificate(certificateFile);
        }

        public IList<Certificate> GetAllCertificates()
        {
            return Channel.GetAllCertificates();
        }

        public IList<Certificate> GetCertificates(IList<long> certificateIds)
        {
            return Channel.GetCertificates(certificateIds);
        }

        public void DeleteCertificates(IList<long> certificateIds)
        {
            Channel.DeleteCertificates(certificateIds);
        }

        public void ValidateLdapPathExists(string ldapPath, ServerEventMajorCode serverEventMajorCode)
        {
            Channel.ValidateLdapPathExists(ldapPath, serverEventMajorCode);
        }
        
        /// <summary>
        /// The dictionary and the nullable entity id are sent as given; this layer neither copies
        /// nor checks them.
        /// </summary>
        public void CeipRecord(string featureName, long? entityId, Dictionary<string, string> info)
        {
            Channel.CeipRecord(featureName, entityId, info);
        }

        public IEnumerable<string> GetAllOus()
        {
            return Channel.GetAllOus();
        }

        /// <summary>
        /// Returns the service's compatibility result for the new OU value instead of a plain
        /// acknowledgement.
        /// </summary>
        public AssignmentCompatibilityValidationResult UpdateOu(string ou)
        {
            return Channel.UpdateOu(ou);
        }

        public string GetOu()
        {
            return Channel.GetOu();
        }
        
        public void DeleteInstanceKey(Guid guid)
        {
            Channel.DeleteInstanceKey(guid);
        }

        /// <summary>
        /// The key string goes through this proxy as is, under the instance's Guid.
        /// </summary>
        public void UpdateInstanceKey(Guid guid, string clearTextKey)
        {
            Channel.UpdateInstanceKey(guid, clearTextKey);
        }

        /// <summary>
        /// Returns the string the service holds for the Guid; its form is whatever the service
        /// chooses.
        /// </summary>
        public string GetInstanceKey(Guid guid)
        {
            return Channel.GetInstanceKey(guid);
        }
    }
}
