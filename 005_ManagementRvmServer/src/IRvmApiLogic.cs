using System;
using System.Collections.Generic;
using Ralsalia.Common.Events;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;


namespace Management.RvmServer
{
    /// <summary>
    /// Server-side logic behind the management API for entitlements, source machines, instances,
    /// restrictions, certificates and directory data.
    /// </summary>
    public interface IRvmApiLogic
    {
        #region Paging

        /// <summary>
        /// Each paging method returns one page of results chosen by the given page properties.
        /// </summary>
        QueryPage<RvmInstanceView> NextInstances(PageProperties pageProperties);
        QueryPage<RvmRestrictionWithEntitlementCount> NextRestrictions(PageProperties pageProperties);
        QueryPage<RvmRestriction> NextRvmRestrictions(PageProperties pageProperties);
        QueryPage<RvmEntitlement> NextEntitlements(PageProperties pageProperties);
        QueryPage<RvmSourceVm> NextSourceVms(PageProperties pageProperties);
        QueryPage<ActiveDirectoryEntity> NextActiveDirectoryUsersAndGroups(PageProperties pageProperties);

        #endregion Paging

        #region Entitlement

        /// <summary>
        /// Creates an entitlement
        /// </summary>
        /// <param name="adEntities">A list of AD Entities</param>
        /// <param name="baseLayer">base layer veritive</param>
        /// <param name="restrictionId">Restriction veritive</param>
        /// <param name="appLayers">Optional, list of app layers veritives</param>
        /// <param name="domainInfo">Optional, Domain info</param>
        /// <param name="name">Optional, the entitlement name</param>
        /// <param name="url">Optional, URL</param>
        /// <param name="policyNames">List of semi colon separated policy names</param>
        /// <param name="certTemplate">Optional, cert template</param>
        /// <param name="rootCaCerts">Optional, root ca certs</param>
        /// <param name="reuse">Optional, reuse</param>
        /// <param name="macAddressRangeStart">Mac address start</param>
        /// <param name="macAddressRangeEnd">Mac address end</param>
        /// <returns>The created Entitlement</returns>
        RvmEntitlement CreateEntitlement(IList<ActiveDirectoryEntity> adEntities, Guid sourceVmId, Guid restrictionId, PolicyIdentifier policyIdentifier, ImageIdentifier baseLayer,
            IList<ImageIdentifier> appLayers, DomainInfo domainInfo, string name, string url, string policyNames, string certTemplate, bool rootCaCerts, bool reuse, long macAddressRangeStart, long macAddressRangeEnd);

        /// <summary>
        /// Gets an entitlement
        /// </summary>
        /// <returns>Entitlement</returns>
        RvmEntitlement GetEntitlement(Guid entitlementId);

        /// <summary>
        /// Updates an entitlement
        /// </summary>
        /// <param name="entitlementId">Entitlement veritive</param>
        /// <param name="adEntities">A list of AD Entities</param>
        /// <param name="baseLayer">Optional, base layer veritive</param>
        /// <param name="restrictionId">Restriction veritive</param>
        /// <param name="addedLayers">Optional, list of app layers veritives</param>
        /// <param name="removedLayers">Optional, list of app layers veritives</param>
        /// <param name="domainInfo">Optional, Domain info</param>
        /// <param name="name">Optional, the entitlement name</param>
        /// <param name="url">Optional, URL</param>
        /// <param name="policyNames">List of semi colon separated policy names </param>
        /// <param name="certTemplate">Optional, cert template</param>
        /// <param name="rootCaCerts">Optional, root ca certs</param>
        /// <param name="reuse">Optional, reuse</param>
        /// <param name="macAddressRangeStart">Mac address start</param>
        /// <param name="macAddressRangeEnd">Mac address end</param>
        /// <returns>Updated Entitlement</returns>
        RvmEntitlement UpdateEntitlement(Guid entitlementId, IList<ActiveDirectoryEntity> adEntities, Guid? sourceVmId, Guid? restrictionId, PolicyIdentifier policyIdentifier,
            ImageIdentifier baseLayer, IList<ImageIdentifier> addedLayers, IList<ImageIdentifier> removedLayers,
            DomainInfo domainInfo, string name, string url, string policyNames, string certTemplate, bool rootCaCerts, bool reuse, long macAddressRangeStart, long macAddressRangeEnd);

        /// <summary>
        /// Deletes an Entitlement
        /// </summary>
        void DeleteEntitlements(IList<Guid> entitlementIds);

        /// <summary>
        /// Duplicates an entitlement
        /// </summary>
        RvmEntitlement DuplicateEntitlement(Guid entitlementId, IList<ActiveDirectoryEntity> adEntities, Guid? sourceVmId, Guid? restrictionId, PolicyIdentifier policyIdentifier,
            ImageIdentifier baseLayer, IList<ImageIdentifier> addedLayers, IList<ImageIdentifier> removedLayers,
            DomainInfo domainInfo, string name, string url, string policyNames, string certTemplate, bool rootCaCerts, bool reuse, long macAddressRangeStart, long macAddressRangeEnd);

        #endregion

        #region SourceVm

        RvmSourceVm CreateSourceVm(RvmSourceVm sourceVm);

        RvmSourceVm GetSourceVm(Guid sourceVmId);

        RvmSourceVm UpdateSourceVm(RvmSourceVm sourceVm);

        /// <summary>
        /// Deletes Source VM
        /// </summary>
        /// <param name="sourceVmId">source id to delete</param>
        void DeleteSourceVm(Guid sourceVmId);

        #endregion

        #region RvmInstance

        /// <summary>
        /// Get Entitlement by User name
        /// </summary>
        RvmEntitlement GetEntitlementForUser(string userName, Guid sourceVmId);
        /// <summary>
        /// Updates the instance
        /// </summary>
        RvmInstanceView UpdateInstance(Guid instanceId, RvmRestrictionSettings settings, RvmInstanceStatus status, ActiveDirectoryEntity user);

        /// <summary>
        /// Stores the domain join blob as a string on the instance and returns the updated view.
        /// </summary>
        RvmInstanceView UpdateInstanceDomainJoinBlob(Guid instanceId, string blob);

        /// <summary>
        /// Takes the instance Guid and the name of the user who ordered the lockout.
        /// </summary>
        RvmInstanceView LockoutInstance(Guid instanceId, string user);

        /// <summary>
        /// Instance keys are looked up by the instance Guid.
        /// </summary>
        void DeleteInstanceKey(Guid guid);
        void UpdateInstanceKey(Guid guid, string key);
        string GetInstanceKey(Guid guid);

        /// <summary>
        /// The bulk operations take numeric database ids, while the single-instance ones take
        /// Guids.
        /// </summary>
        IList<RvmInstanceView> LockoutInstances(IList<long> instancesIds, string user);

        /// <summary>
        /// Bulk counterpart of ReactivateInstance, keyed by database ids rather than Guids.
        /// </summary>
        IList<RvmInstanceView> ReactivateInstances(IList<long> instancesIds);

        /// <summary>
        /// The user name is passed in as well as the instance ids, as it is for lockout.
        /// </summary>
        IList<RvmInstanceView> WipeInstances(IList<long> instancesIds, string user);

        /// <summary>
        /// Reverses a lockout for a single instance.
        /// </summary>
        RvmInstanceView ReactivateInstance(Guid instanceId);

        void DeleteInstance(Guid id);

        /// <summary>
        /// Returns the archived instance as a view, whereas DeleteInstance returns nothing.
        /// </summary>
        RvmInstanceView ArchiveInstance(Guid id);

        #endregion

        #region Restriction

        /// <param name="restriction">Restriction veritive</param>
        /// <returns>new Nexus restriction veritive</returns>
        RvmRestriction AddRvmRestriction(RvmRestriction restriction);

        /// <summary>
        /// Registers a user instance
        /// </summary>
        RvmRestrictionSettings RegisterInstance(string userSid, Guid entitlementId, Guid instanceVmId);

        /// <summary>
        /// Returns a list, so one user name can match several entitlements.
        /// </summary>
        IList<RvmEntitlement> GetUserEntitlemnets(string userName);

        RvmInstance GetInstance(Guid instanceId);

        RvmRestriction GetRestriction(Guid id);

        /// <summary>
        /// Policy USB rules and instance USB rules are separate lists kept under the same numeric
        /// restriction id.
        /// </summary>
        IList<RvmUsbRestriction> AddPolicyUsbRestrictions(long restrictionId, IEnumerable<RvmUsbRestriction> policyUsbRestrictions);

        IList<RvmUsbRestriction> AddInstanceUsbRestrictions(long restrictionId, IEnumerable<RvmUsbRestriction> instanceUsbRestrictions);

        /// <summary>
        /// The restriction id may be null; forPolicyDictionary defaults to false.
        /// </summary>
        IList<RvmUsbRestriction> GetPolicyUsbRestrictions(long? restrictionId, bool forPolicyDictionary = false);

        IList<RvmUsbRestriction> GetInstanceUsbRestrictions(long? restrictionId, bool forPolicyDictionary = false);

        /// <summary>
        /// Deletes nexus restrictions
        /// </summary>
        void DeleteRestrictions(IList<Guid> restrictionIds);

        RvmRestriction UpdateRestriction(RvmRestriction restriction);

        #endregion

        /// <summary>
        /// Calls the Storage.InstanceReady method in order to update the instance veritive
        /// and the parent entitlement veritive with the cluster and farm info and returns the corresponding
        /// membership info.
        /// </summary>
        /// <param name="instanceId">The instance veritive</param>
        /// <returns>The membership info for the instance</returns>
        MembershipInfo InstanceReady(Guid instanceId);

        /// <summary>
        /// Validates the compatibility between layers and virtual machines
        /// </summary>
        AssignmentCompatibilityValidationResult ValidateLayersAssignmentToEntitlement(Guid sourceVmId, ImageIdentifier biIdentifier,
         IList<ImageIdentifier> layerIdentifiers);

        /// <summary>
        /// Validates that a domain info object is ready to be assigned to an entitlement
        /// </summary>
        AssignmentCompatibilityValidationResult ValidateDomainInfoForEntitlement(DomainInfo domainInfo);


        IList<RvmInstanceView> UpdateMultipleInstances(RvmRestrictionSettingsMultipleInstances settings);
        /// <summary>
        /// Deletes instances
        /// </summary>
        void DeleteInstances(IList<long> instancesIds);


        IList<RvmInstanceView> ArchiveInstances(IList<long> instancesIds);

        /// <summary>
        /// A single imported file can yield several certificates, so a list is returned.
        /// </summary>
        IList<Certificate> ImportCertificate(byte[] certificateFile);

        IList<Certificate> GetAllCertificates();

        IList<Certificate> GetCertificates(IList<long> certificateIds);

        void DeleteCertificates(IList<long> certificateIds);

        /// <summary>
        /// The event code is supplied by the caller rather than fixed here.
        /// </summary>
        void ValidateLdapPathExists(string ldapPath, ServerEventMajorCode serverEventMajorCode);

        /// <summary>
        /// The entity id is optional; info carries free-form key and value pairs.
        /// </summary>
        void CeipRecord(string featureName, long? entityId, Dictionary<string, string> info);

        IEnumerable<string> GetAllOus();

        /// <summary>
        /// Returns a validation result for the given OU, like the other validation methods.
        /// </summary>
        AssignmentCompatibilityValidationResult UpdateOu(string ou);

        string GetOu();

        /// <summary>
        /// Assigns the policy with this Guid to every instance in the list and returns the updated
        /// views.
        /// </summary>
        IList<RvmInstanceView> ChangePolicy(Guid policyGuid, IList<Guid> guids);
    }
}
