/*
 * WCF client for the public management API that takes its binding from the endpoint configuration
 * named RvmPublicClientEndpoint, optionally with an explicit address. Each API method forwards
 * straight to the channel with no retry. Dispose closes the client and logs, rather than throws,
 * any close failure. RvmPublicApiRetryProxy wraps this class to add reconnection.
 */
using System;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Common.Logger;

namespace Ralsalia.Management.Common
{
    public class RvmPublicApiProxy : ClientBase<IRvmPublicApi>, IRvmPublicApiProxy
    {
        #region Constants and members

        private const string CONF_NAME = "RvmPublicClientEndpoint";

        private readonly static ILogger logger = LogFactory.GetLogger(typeof(RvmPublicApiProxy));

        #endregion


        #region ctor

        public RvmPublicApiProxy() : base(CONF_NAME)
        { }

        /// <summary>
        /// The given address replaces the configured one, while the binding still comes from the
        /// named endpoint.
        /// </summary>
        public RvmPublicApiProxy(string address)
            : base(CONF_NAME, new EndpointAddress(address))
        { }

        #endregion

        /// <summary>
        /// Swallows exceptions from Close, such as the one thrown on a faulted channel, so disposal
        /// does not mask an earlier error.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Close();
            }
            catch (Exception e)
            {
                logger.TraceFormat("Error closing remote channel: {0}", e.Message);
            }
        }

        public static string ConstructLocalAddress()
        {
            return NetUtils.ConstructRvmPublicAddress("localhost");
        }

        #region IRvmPublicApi interface

        public void UpdateInstanceStatus(Guid id, RvmInstanceStatus instanceStatus)
        {
            Channel.UpdateInstanceStatus(id, instanceStatus);
        }

        public RvmRestrictionSettings GetRvmRestrictionForInstance(Guid guidId)
        {
            return GetRvmRestrictionForInstanceIfModifiedSince(guidId, null);
        }

        public RvmRestrictionSettings GetRvmRestrictionForInstanceIfModifiedSince(Guid guidId, DateTime? ifModifiedSince)
        {
            return Channel.GetRvmRestrictionForInstanceIfModifiedSince(guidId, ifModifiedSince);
        }

        public void UpdateRestrictionWithoutServerUrl(string serverUrl)
        {
            Channel.UpdateRestrictionWithoutServerUrl(serverUrl);
        }

        public bool IsServerSupportNetCreateProvisionPackage()
        {
            return Channel.IsServerSupportNetCreateProvisionPackage();
        }

        #endregion
    }
}
