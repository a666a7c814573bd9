using System;
using Ralsalia.Management.Common;

namespace Web.Common.Proxy
{
    /// <summary>
    /// Anonymous RVM proxy, created without a session token by IWebEnv.CreateWebRvmPublicProxy. It
    /// is IDisposable and must be disposed by its creator. GetRvmRestrictionForInstance takes an
    /// optional ifModifiedSince time, and null for that value asks without a time condition.
    /// </summary>
    public interface IWebRvmPublicProxy : IDisposable
    {
        /// <summary>
        /// Updates the instance status.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="instanceStatus">The instance status.</param>
        void UpdateInstanceStatus(Guid id, RvmInstanceStatus instanceStatus);

        /// <summary>
        /// Gets the rvm restriction for instance.
        /// </summary>
        /// <param name="guidId">The Guid id.</param>
        /// <param name="ifModifiedSince">If modified since.</param>
        /// <returns></returns>
        RvmRestrictionSettings GetRvmRestrictionForInstance(Guid guidId, DateTime? ifModifiedSince);

        /// <summary>
        /// Updates the restriction without server URL.
        /// </summary>
        /// <param name="serverUrl">The server URL.</param>
        void UpdateRestrictionWithoutServerUrl(string serverUrl);

        /// <summary>
        /// Determines whether [is server supported NetCreateProvisionPackage API].
        /// </summary>
        /// <returns>
        /// 	<c>true</c> if [is server supported NetCreateProvisionPackage API]; otherwise, <c>false</c>.
        /// </returns>
        bool IsServerSupportNetCreateProvisionPackage();
    }
}
