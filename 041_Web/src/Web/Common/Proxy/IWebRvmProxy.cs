using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Web.Common.Proxy
{
    public interface IWebRvmProxy : IDisposable
    {
        #region  RVM pagination

        /// <summary>
        /// Next the instances.
        /// </summary>
        /// <param name="pageProperties">The page properties.</param>
        /// <returns></returns>
        IQueryPage<RvmInstanceInfo> NextInstances(PageProperties pageProperties);

        /// <summary>
        /// Next the restrictions.
        /// </summary>
        /// <param name="pageProperties">The page properties.</param>
        /// <returns></returns>
        QueryPage<RvmRestrictionWithEntitlementCount> NextRestrictions(PageProperties pageProperties);

        /// <summary>
        /// Next the entitlements.
        /// </summary>
        /// <param name="pageProperties">The page properties.</param>
        /// <returns></returns>
        QueryPage<RvmEntitlementInfo> NextEntitlements(PageProperties pageProperties);

        /// <summary>
        /// Next the source vms.
        /// </summary>
        /// <param name="pageProperties">The page properties.</param>
        /// <returns></returns>
        IQueryPage<RvmSourceVm> NextSourceVms(PageProperties pageProperties);

        /// <summary>
        /// Next the active directory entities.
        /// </summary>
        /// <param name="pageProperties">The page properties.</param>
        /// <returns></returns>
        IQueryPage<ActiveDirectoryEntity> NextActiveDirectoryUsersAndGroups(PageProperties pageProperties);
        #endregion

        #region RVM calls
        /// <summary>
        /// Updates the instance.
        /// </summary>
        /// <param name="instanceId">Instance's ID.</param>
        /// <param name="settings">The settings.</param>
        /// <param name="status">Instance's status.</param>
        /// <param name="user">The user.</param>
        /// <returns></returns>
        RvmInstanceInfo UpdateInstance(Guid instanceId, RvmRestrictionSettings settings, RvmInstanceStatus status, ActiveDirectoryEntity user);

        /// <summary>
        /// Gets the entitlement for user.
        /// </summary>
        /// <param name="userSid">The user sid.</param>
        ///<param name="sourceVmId">Source VM's ID.</param>
        /// <returns></returns>
        RvmEntitlementInfo GetEntitlementForUser(string userSid, Guid sourceVmId);

        /// <summary>
        /// Creates the entitlement.
        /// </summary>
        /// <param name="adEntities">The ad entities.</param>
        /// <param name="sourceVmId">The source vm id.</param>
        /// <param name="restrictionId">The restriction id.</param>
        /// <param name="policyIdentifier">The policy identifier.</param>
        /// <param name="baseLayer">The base layer.</param>
        /// <param name="appLayers">The app layers.</param>
        /// <param name="domainInfo">The domain information.</param>
        /// <param name="name">The name.</param>
        /// <param name="url">The URL.</param>
        /// <param name="policyNames">The policy names.</param>
        /// <param name="certTemplate">The cert template.</param>
        /// <param name="rootCaCerts">if set to <c>true</c> [root ca certs].</param>
        /// <param name="reuse">if set to <c>true</c> [reuse].</param>
        /// <param name="macAddressRangeStart">The MAC address range start.</param>
        /// <param name="macAddressRangeEnd">The MAC address range end.</param>
        /// <returns></returns>
        RvmEntitlementInfo CreateEntitlement(IList<ActiveDirectoryEntity> adEntities, Guid sourceVmId, Guid restrictionId, PolicyIdentifier policyIdentifier, ImageIdentifier baseLayer,
                                                    IList<ImageIdentifier> appLayers, DomainInfo domainInfo, string name, string url, string policyNames, string certTemplate,
                                                    bool rootCaCerts, bool reuse, long macAddressRangeStart, long macAddressRangeEnd);

        /// <summary>
        /// Creates the source vm.
        /// </summary>
        /// <param name="sourceVm">The source vm.</param>
        /// <returns></returns>
        RvmSourceVm CreateSourceVm(RvmSourceVm sourceVm);

        /// <summary>
        /// Creates the restriction.
        /// </summary>
        /// <param name="restriction">The restriction.</param>
        /// <returns></returns>
        RvmRestriction CreateRestriction(RvmRestriction restriction);

        /// <summary>
        /// Gets the restriction.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <returns></returns>
        RvmRestriction GetRestriction(Guid id);

        /// <summary>
        /// Registers the instance.
        /// </summary>
        /// <param name="userSid">The user sid.</param>
        /// <param name="entitlementId">The entitlement id.</param>
        /// <param name="instanceVmId">The instance vm id.</param>
        /// <returns></returns>
        RvmRestrictionSettings RegisterInstance(string userSid, Guid entitlementId, Guid instanceVmId);

        /// <summary>
        /// Gets the source v ms for user.
        /// </summary>
        /// <param name="userSid">The user sid.</param>
        /// <returns></returns>
        IEnumerable<RvmEntitlementInfo> GetSourceVMsForUser(string userSid);

        /// <summary>
        /// Gets the instance.
        /// </summary>
        /// <param name="instanceId">The instance id.</param>
        /// <returns></returns>
        RvmInstanceInfo GetInstance(Guid instanceId);

        /// <summary>
        /// Lockouts the instances.
        /// </summary>
        /// <param name="instancesIds">The instance IDs.</param>
        /// <param name="user">The user.</param>
        /// <returns></returns>
        IList<RvmInstanceInfo> LockoutInstances(IList<long> instancesIds, string user);

        /// <summary>
        /// Reactivates the instances.
        /// </summary>
        /// <param name="instancesIds">The instance IDs.</param>
        /// <returns></returns>
        IList<RvmInstanceInfo> ReactivateInstances(IList<long> instancesIds);

        /// <summary>
        /// Reactivates the instance.
        /// </summary>
        /// <param name="instanceId">The instance ID.</param>
        /// <returns></returns>
        RvmInstanceInfo ReactivateInstance(Guid instanceId);

        /// <summary>
        /// Wipes the instances.
        /// </summary>
        /// <param name="instancesIds">The instance IDs.</param>
        /// <param name="user">The user.</param>
        /// <returns></returns>
        IList<RvmInstanceInfo> WipeInstances(IList<long> instancesIds, string user);

        /// <summary>
        /// Gets the entitlement.
        /// </summary>
        /// <param name="entitlementId">The entitlement id.</param>
        /// <returns></returns>
        RvmEntitlementInfo GetEntitlement(Guid entitlementId);

        /// <summary>
        /// Gets the source vm.
        /// </summary>
        /// <param name="entitlementId">The entitlement id.</param>
        /// <returns></returns>
        RvmSourceVm GetSourceVm(Guid entitlementId);

        /// <summary>
        /// Updates the entitlement.
        /// </summary>
        /// <param name="entitlementId">The entitlement id.</param>
        /// <param name="adEntities">The ad entities.</param>
        /// <param name="sourceVmId">The source vm id.</param>
        /// <param name="restrictionId">The restriction id.</param>
        /// <param name="policyIdentifier">The policy identifier.</param>
        /// <param name="baseLayer">The base layer.</param>
        /// <param name="addedLayers">The added layers.</param>
        /// <param name="removedLayers">The removed layers.</param>
        /// <param name="domainInfo">The domain information.</param>
        /// <param name="name">The name.</param>
        /// <param name="url">The URL.</param>
        /// <param name="policyNames">The policy names.</param>
        /// <param name="certTemplate">The cert template.</param>
        /// <param name="rootCaCerts">if set to <c>true</c> [root ca certs].</param>
        /// <param name="reuse">if set to <c>true</c> [reuse].</param>
        /// <param name="macAddressRangeStart">The MAC address range start.</param>
        /// <param name="macAddressRangeEnd">The MAC address range end.</param>
        /// <returns></returns>
        RvmEntitlementInfo UpdateEntitlement(Guid entitlementId, IList<ActiveDirectoryEntity> adEntities, Guid? sourceVmId, Guid? restrictionId, PolicyIdentifier policyIdentifier, ImageIdentifier baseLayer,
                                                    IList<ImageIdentifier> addedLayers, IList<ImageIdentifier> removedLayers, DomainInfo domainInfo, string name, string url, string policyNames, string certTemplate,
                                                    bool rootCaCerts, bool reuse, long macAddressRangeStart, long macAddressRangeEnd);

        /// <summary>
        /// Deletes the source vm.
        /// </summary>
        /// <param name="sourceVmId">The source vm id.</param>
        void DeleteSourceVm(Guid sourceVmId);

        /// <summary>
        /// Updates the source vm.
        /// </summary>
        /// <param name="sourceVm">The source vm.</param>
        /// <returns></returns>
        RvmSourceVm UpdateSourceVm(RvmSourceVm sourceVm);

        /// <summary>
        /// Deletes the entitlements.
        /// </summary>
        /// <param name="entitlementIds">The entitlement ids.</param>
        void DeleteEntitlements(IList<Guid> entitlementIds);

        /// <summary>
        /// Deletes the restrictions.
        /// </summary>
        /// <param name="restrictionIds">The restriction ids.</param>
        void DeleteRestrictions(IList<Guid> restrictionIds);

        /// <summary>
        /// Updates the restriction.
        /// </summary>
        /// <param name="restriction">The restriction.</param>
        /// <returns></returns>
        RvmRestriction UpdateRestriction(RvmRestriction restriction);

        /// <summary>
        /// Duplicates the entitlement.
        /// </summary>
        /// <param name="entitlementId">The entitlement id.</param>
        /// <param name="adEntities">The ad entities.</param>
        /// <param name="sourceVmId">The source vm id.</param>
        /// <param name="restrictionId">The restriction id.</param>
        /// <param name="policyIdentifier">The policy identifier.</param>
        /// <param name="baseLayer">The base layer.</param>
        /// <param name="addedLayers">The added layers.</param>
        /// <param name="removedLayers">The removed layers.</param>
        /// <param name="domainInfo">The domain information.</param>
        /// <param name="name">The name.</param>
        /// <param name="url">The URL.</param>
        /// <param name="policyNames">The policy names.</param>
        /// <param name="certTemplate">The cert template.</param>
        /// <param name="rootCaCerts">if set to <c>true</c> [root ca certs].</param>
        /// <param name="reuse">if set to <c>true</c> [reuse].</param>
        /// <param name="macAddressRangeStart">The MAC address range start.</param>
        /// <param name="macAddressRangeEnd">The MAC address range end.</param>
        /// <returns></returns>
        RvmEntitlementInfo DuplicateEntitlement(Guid entitlementId, IList<ActiveDirectoryEntity> adEntities, Guid? sourceVmId, Guid? restrictionId, PolicyIdentifier policyIdentifier,
                                                       ImageIdentifier baseLayer, IList<ImageIdentifier> addedLayers, IList<ImageIdentifier> removedLayers, DomainInfo domainInfo, string name, string url,
                                                       string policyNames, string certTemplate, bool rootCaCerts, bool reuse, long macAddressRangeStart, long macAddressRangeEnd);

        /// <summary>
        /// Deletes the instance.
        /// </summary>
        /// <param name="id">The id.</param>
        void DeleteInstance(Guid id);

        /// <summary>
        /// Archives the instance.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <returns></returns>
        RvmInstanceInfo ArchiveInstance(Guid id);

        /// <summary>
        /// Deletes the instances.
        /// </summary>
        /// <param name="instancesIds">The instance IDs.</param>
        void DeleteInstances(IList<long> instancesIds);

        /// <summary>
        /// Archives the instances.
        /// </summary>
        /// <param name="instancesIds">The instance IDs.</param>
        /// <returns></returns>
        IList<RvmInstanceInfo> ArchiveInstances(IList<long> instancesIds);

        /// <summary>
        /// Instances the ready.
        /// </summary>
        /// <param name="id">The id.</param>
        MembershipInfo InstanceReady(Guid id);

        /// <summary>
        /// Validates the RVM entitlement name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="oldName">The old name.</param>
        /// <param name="serverEventMajorCode">The server event major code.</param>
        void ValidateRvmEntitlementNameAlreadyExists(string name, string oldName, ServerEventMajorCode serverEventMajorCode);

        /// <summary>
        /// Updates the multiple instances.
        /// </summary>
        /// <param name="settings">The settings.</param>
        /// <returns></returns>
        IList<RvmInstanceInfo> UpdateMultipleInstances(RvmRestrictionSettingsMultipleInstances settings);

        /// <summary>
        /// Validates the assignment to entitlement.
        /// </summary>
        /// <param name="sourceVmId">The source vm id.</param>
        /// <param name="biIdentifier">The bi identifier.</param>
        /// <param name="layerIdentifiers">The layer identifiers.</param>
        /// <returns></returns>
        AssignmentCompatibilityValidationResult ValidateLayersAssignmentToEntitlement(Guid sourceVmId, ImageIdentifier biIdentifier, IList<ImageIdentifier> layerIdentifiers);

        /// <summary>
        /// Validates for entitlement.
        /// </summary>
        /// <param name="domainInfo">The domain information.</param>
        /// <returns></returns>
        AssignmentCompatibilityValidationResult ValidateDomainInfoForEntitlement(DomainInfo domainInfo);

        /// <summary>
        /// Imports the certificate.
        /// </summary>
        /// <param name="certificateFile">The certificate file.</param>
        /// <returns></returns>
        IList<Certificate> ImportCertificate(byte[] certificateFile);

        /// <summary>
        /// Get all Certificate in the database.
        /// </summary>
        /// <returns></returns>
        IList<Certificate> GetAllCertificates();

        /// <summary>
        /// Get specific Certificates by ids.
        /// </summary>
        /// <param name="certificateIds">The Certificate IDs.</param>
        /// <returns></returns>
        IList<Certificate> GetCertificates(IList<long> certificateIds);

        /// <summary>
        /// Delete Certificates.
        /// </summary>
        /// <param name="certificateIds">The Certificate IDs.</param>
        void DeleteCertificates(IList<long> certificateIds);

        /// <summary>
        /// Validates the organizational unit exists.
        /// </summary>
        /// <param name="ldapPath">The ldap path.</param>
        /// <param name="serverEventMajorCode">The server event major code.</param>
        void ValidateOrganizationalUnitExists(string ldapPath, ServerEventMajorCode serverEventMajorCode);

        /// <summary>
        /// ceip record
        /// </summary>
        /// <param name="featureName"></param>
        /// <param name="entityId"></param>
        /// <param name="info"></param>
        void CeipRecord(string featureName, long? entityId, Dictionary<string, string> info);
        #endregion

        /// <summary>
        /// Gets all ous.
        /// </summary>
        /// <returns></returns>
        IEnumerable<string> GetAllOus();

        /// <summary>
        /// Updates the ou.
        /// </summary>
        /// <param name="ou">The ou.</param>
        AssignmentCompatibilityValidationResult UpdateOu(string ou);

        /// <summary>
        /// Gets the ou.
        /// </summary>
        /// <returns></returns>
        string GetOu();

        /// <summary>
        /// Deletes the instance key.
        /// </summary>
        /// <param name="guid">The GUID.</param>
        void DeleteInstanceKey(Guid guid);

        /// <summary>
        /// Updates the instance key.
        /// </summary>
        /// <param name="guid">The GUID.</param>
        /// <param name="clearTextKey">The clear text key.</param>
        void UpdateInstanceKey(Guid guid, string clearTextKey);

        /// <summary>
        /// Gets the instance key.
        /// </summary>
        /// <param name="guid">The GUID.</param>
        /// <returns></returns>
        string GetInstanceKey(Guid guid);

        /// <summary>
        /// Restrictions the get usb policies.
        /// </summary>
        /// <param name="restrictionId">The restriction id.</param>
        /// <returns></returns>
        IList<RvmUsbRestriction> GetPolicyUsbRestrictions(long? restrictionId);

        /// <summary>
        /// Gets the instance usb policies.
        /// </summary>
        /// <param name="instanceId">The instance id.</param>
        /// <returns></returns>
        IList<RvmUsbRestriction> GetInstanceUsbRestrictions(long? instanceId);

        /// <summary>
        /// Changes the policy.
        /// </summary>
        /// <param name="policyGuid">The policy GUID.</param>
        /// <param name="guids">The guids.</param>
        /// <returns></returns>
        IList<RvmInstanceInfo> ChangePolicy(Guid policyGuid, IList<Guid> guids);
    };
}
