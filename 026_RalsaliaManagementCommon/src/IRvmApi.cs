using System;
using System.Collections.Generic;
using System.ServiceModel;
using Ralsalia.Common.Events;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common
{
    /// <summary>
    /// The service contract of the RVM management service (hosted by RvmApi in the RVM server),
    /// with the operations that RvmApiProxy forwards over its channel.
    /// </summary>
    [ServiceContract]
    public interface IRvmApi
    {
        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        QueryPage<RvmInstanceInfo> NextInstances(PageProperties pageProperties);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        QueryPage<RvmRestrictionWithEntitlementCount> NextRestrictions(PageProperties pageProperties);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        QueryPage<RvmRestriction> NextRvmRestrictions(PageProperties pageProperties);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        QueryPage<RvmEntitlementInfo> NextEntitlements(PageProperties pageProperties);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        QueryPage<RvmSourceVm> NextSourceVms(PageProperties pageProperties);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        QueryPage<ActiveDirectoryEntity> NextActiveDirectoryUsersAndGroups(PageProperties pageProperties);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        RvmInstanceInfo UpdateInstance(Guid instanceId, RvmRestrictionSettings settings, RvmInstanceStatus status, ActiveDirectoryEntity user);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        IList<RvmInstanceInfo> UpdateMultipleInstances(RvmRestrictionSettingsMultipleInstances settings);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        RvmInstanceInfo UpdateInstanceDomainJoinBlob(Guid instanceId, string blob);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        RvmEntitlementInfo GetEntitlementForUser(string userSid, Guid sourceVmId);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        RvmEntitlementInfo CreateEntitlement(IList<ActiveDirectoryEntity> adEntities, Guid sourceVmId, Guid restrictionId, PolicyIdentifier policyIdentifier, ImageIdentifier baseLayer, IList<ImageIdentifier> appLayers, DomainInfo domainInfo, string name, string url, string policyNames, string certTemplate, bool rootCaCerts, bool reuse, long macAddressRangeStart, long macAddressRangeEnd);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        RvmSourceVm CreateSourceVm(RvmSourceVm sourceVm);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        RvmRestriction CreateRestriction(RvmRestriction rvmRestriction);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        IList<RvmUsbRestriction> GetPolicyUsbRestrictions(long? restrictionId);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        IList<RvmUsbRestriction> GetInstanceUsbRestrictions(long? instanceId);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        IList<RvmInstanceInfo> ChangePolicy(Guid policyGuid, IList<Guid> guids);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        RvmRestriction GetRestriction(Guid id);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        IList<RvmEntitlementInfo> GetSourceVmsForUser(string userSid);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        RvmRestrictionSettings RegisterInstance(string userSid, Guid entitlementId, Guid instanceVmId);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        RvmInstanceInfo GetInstance(Guid instanceId);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        RvmInstanceInfo LockoutInstance(Guid instanceId, String user);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        IList<RvmInstanceInfo> LockoutInstances(IList<long> instancesIds, String user);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        IList<RvmInstanceInfo> WipeInstances(IList<long> instancesIds, String user);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        IList<RvmInstanceInfo> ReactivateInstances(IList<long> instancesIds);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        RvmInstanceInfo ReactivateInstance(Guid instanceId);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        void DeleteInstance(Guid id);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        void DeleteInstances(IList<long> instancesIds);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        RvmInstanceInfo ArchiveInstance(Guid id);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        IList<RvmInstanceInfo> ArchiveInstances(IList<long> instancesIds);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        RvmEntitlementInfo GetEntitlement(Guid entitlementId);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        RvmSourceVm GetSourceVm(Guid entitlementId);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        RvmEntitlementInfo UpdateEntitlement(Guid entitlementId, IList<ActiveDirectoryEntity> adEntities, Guid? sourceVmId, Guid? restrictionId, PolicyIdentifier policyIdentifier, ImageIdentifier baseLayer, IList<ImageIdentifier> addedLayers, IList<ImageIdentifier> removedLayers, DomainInfo domainInfo, string name, string url, string policyNames, string certTemplate, bool rootCaCerts, bool reuse, long macAddressRangeStart, long macAddressRangeEnd);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        void DeleteSourceVm(Guid sourceVmId);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        RvmSourceVm UpdateSourceVm(RvmSourceVm sourceVm);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        void DeleteEntitlements(IList<Guid> entitlementIds);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        void DeleteRestrictions(IList<Guid> restrictionIds);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        RvmRestriction UpdateRestriction(RvmRestriction restriction);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        RvmEntitlementInfo DuplicateEntitlement(Guid entitlementId, IList<ActiveDirectoryEntity> adEntities, Guid? sourceVmId, Guid? restrictionId, PolicyIdentifier policyIdentifier, ImageIdentifier baseLayer, IList<ImageIdentifier> addedLayers, IList<ImageIdentifier> removedLayers, DomainInfo domainInfo, string name, string url, string policyNames, string certTemplate, bool rootCaCerts, bool reuse, long macAddressRangeStart, long macAddressRangeEnd);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        MembershipInfo InstanceReady(Guid instanceId);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        void ValidateRvmEntitlementNameAlreadyExists(String name, String oldName, ServerEventMajorCode serverEventMajorCode);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        AssignmentCompatibilityValidationResult ValidateLayersAssignmentToEntitlement(Guid sourceVmId, ImageIdentifier biIdentifier, IList<ImageIdentifier> layerIdentifiers);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        AssignmentCompatibilityValidationResult ValidateDomainInfoForEntitlement(DomainInfo domainInfo);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        IList<Certificate> ImportCertificate(byte[] certificateFile);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        IList<Certificate> GetAllCertificates();

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        IList<Certificate> GetCertificates(IList<long> certificateIds);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        void DeleteCertificates(IList<long> certificateIds);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        void ValidateLdapPathExists(string ldapPath, ServerEventMajorCode serverEventMajorCode);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        void CeipRecord(string featureName, long? entityId, Dictionary<string, string> info);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        IEnumerable<string> GetAllOus();

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        AssignmentCompatibilityValidationResult UpdateOu(string ou);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        string GetOu();

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        void DeleteInstanceKey(Guid guid);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        void UpdateInstanceKey(Guid guid, string clearTextKey);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        string GetInstanceKey(Guid guid);
    }

    /// <summary>
    /// What the clients hold of the RVM service: the direct proxy and the retrying one both
    /// implement it, and disposing closes the connection.
    /// </summary>
    public interface IRvmApiProxy : IRvmApi, IDisposable
    {
    }
}
