/*
 * Thin adapter over IRvmPublicApiProxy: each method forwards its arguments unchanged and returns
 * the result as is, and Dispose disposes the injected proxy.
 */
using System;
using Ralsalia.Management.Common;

namespace Web.Common.Proxy
{
    public class WebRvmPublicProxy : IWebRvmPublicProxy, IDisposable
    {
        private readonly IRvmPublicApiProxy proxy;

        public WebRvmPublicProxy(IRvmPublicApiProxy proxy) {
            this.proxy = proxy;
        }

        public void Dispose()
        {
            proxy.Dispose();
        }

        public void UpdateInstanceStatus(Guid id, RvmInstanceStatus instanceStatus)
        {
            proxy.UpdateInstanceStatus(id, instanceStatus);
        }

        /// <summary>
        /// Forwards to the IfModifiedSince variant, passing a null ifModifiedSince through as null.
        /// </summary>
        public RvmRestrictionSettings GetRvmRestrictionForInstance(Guid guidId, DateTime? ifModifiedSince)
        {
           return proxy.GetRvmRestrictionForInstanceIfModifiedSince(guidId, ifModifiedSince);
        }

        public void UpdateRestrictionWithoutServerUrl(string serverUrl)
        {
            proxy.UpdateRestrictionWithoutServerUrl(serverUrl);
        }

        /// <summary>
        /// The answer comes entirely from the underlying proxy and is not cached, so each call
        /// reaches that proxy again.
        /// </summary>
        public bool IsServerSupportNetCreateProvisionPackage()
        {
            return proxy.IsServerSupportNetCreateProvisionPackage();
        }
    }
}
