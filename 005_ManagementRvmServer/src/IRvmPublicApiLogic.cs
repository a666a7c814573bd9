using System;
using System.ServiceModel;
using Ralsalia.Management.Common;

namespace Management.RvmServer
{
    /// <summary>
    /// Operations that instances call on the server to fetch settings and report status.
    /// </summary>
    public interface IRvmPublicApiLogic
    {
        /// <summary>
        /// If the instance isn't in the registered status, return InvalidInstanceStatusFault
        ///
        /// Check if there is a new version of restriction for the instance settings if there is - return the new version.
        /// ifModifiedSince   -   the time of the restriction version that the instance has
        /// </summary>
        RvmRestrictionSettings GetRvmRestrictionForInstance(Guid guidId, DateTime? ifModifiedSince);
        /// <summary>
        /// Reports a status change for the instance with this Guid.
        /// </summary>
        void UpdateInstanceStatus(Guid id, RvmInstanceStatus instanceStatus);

        void UpdateRestrictionWithoutServerUrl(string serverUrl);

        /// <summary>
        /// Lets the caller check whether the server offers this provisioning package feature before
        /// relying on it.
        /// </summary>
        bool IsServerSupportsNetCreateProvisionPackage();
    }
}
