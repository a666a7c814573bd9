using System;
using System.ServiceModel;

namespace Ralsalia.Management.Common
{
    /// <summary>
    /// The service contract of the public RVM service (hosted by RvmPublicApi in the RVM server)
    /// that RVM instances call.
    /// </summary>
    [ServiceContract]
    public interface IRvmPublicApi
    {
        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        void UpdateInstanceStatus(Guid id, RvmInstanceStatus instanceStatus);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        RvmRestrictionSettings GetRvmRestrictionForInstance(Guid guidId);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        RvmRestrictionSettings GetRvmRestrictionForInstanceIfModifiedSince(Guid guidId, DateTime? ifModifiedSince);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        void UpdateRestrictionWithoutServerUrl(string serverUrl);

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        bool IsServerSupportNetCreateProvisionPackage();
    }

    /// <summary>
    /// What the clients hold of the public RVM service: the direct proxy and the retrying one.
    /// </summary>
    public interface IRvmPublicApiProxy : IRvmPublicApi, IDisposable
    {
    }
}
