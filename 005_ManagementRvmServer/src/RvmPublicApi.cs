/*
 * Hosts the RVM public API as a WCF service and forwards each operation to one shared logic
 * object. PublishServer works under a static lock: it closes the host held by the current
 * publisher, opens a new ServiceHost for this type, records the caller as owner and creates a new
 * RvmPublicApiLogic. UnpublishServer closes the host only when called by that owner. The host,
 * owner and logic are static, so every service instance WCF creates shares them, and the
 * operations rely on PublishServer having set the logic first.
 */
using System;
using System.ServiceModel;

using Ralsalia.Common.Logger;
using Ralsalia.Management.Common;

namespace Management.RvmServer
{
    public class RvmPublicApi : Ralsalia.Management.Common.IRvmPublicApi
    {
        #region members

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(RvmPublicApi));
        private static readonly object padlock = new object();

        /// <summary>
        /// Set by OpenHost and cleared by UnpublishServer, both of which run under padlock.
        /// </summary>
        private static ServiceHost wcfHost;
        /// <summary>
        /// Compared by reference to decide whether an UnpublishServer call may close the host.
        /// </summary>
        private static object currentPublisher;

        private static IRvmPublicApiLogic PublishedRvmPublicApi { get; set; }

        #endregion

        #region cTor + PublishServer

        /// <summary>
        /// Depends on OperationContext.Current, which WCF sets when it creates the instance for a
        /// call; the handlers only trace channel and instance context events.
        /// </summary>
        public RvmPublicApi()
        {
            OperationContext.Current.Channel.Closing += (sender, e) => logger.TraceFormat("closing channel: {0} {1}", sender, e);
            OperationContext.Current.Channel.Opening += (sender, e) => logger.TraceFormat("opening channel: {0} {1}", sender, e);
            OperationContext.Current.Channel.Faulted += (sender, e) => logger.TraceFormat("faulted channel: {0} {1}", sender, e);

            OperationContext.Current.InstanceContext.Closing += (sender, e) => logger.TraceFormat("closing context: {0} {1}", sender, e);
            OperationContext.Current.InstanceContext.Opening += (sender, e) => logger.TraceFormat("opening context: {0} {1}", sender, e);
        }

        public static void PublishServer(object publisher)
        {
            lock (padlock)
            {
                // Passing the current owner closes any existing host, whoever publishes now; with
                // no owner nothing is closed. The lock is reentrant, so the nested lock in
                // UnpublishServer does not block.
                UnpublishServer(currentPublisher);

                OpenHost();

                currentPublisher = publisher;

                PublishedRvmPublicApi = new RvmPublicApiLogic();
            }
        }

        public static void UnpublishServer(object publisher)
        {
            lock (padlock)
            {
                // Both operands are typed object, so this is a reference comparison; a null
                // publisher never matches.
                if (publisher != null && publisher == currentPublisher)
                {
                    wcfHost.Close(TimeSpan.FromSeconds(0.1));
                    wcfHost = null;
                    currentPublisher = null;
                }
            }
        }

        private static void OpenHost()
        {
            logger.Debug("Loading RvmPublicApi...");

            wcfHost = new ServiceHost(typeof(RvmPublicApi));
            wcfHost.Authorization.PrincipalPermissionMode = System.ServiceModel.Description.PrincipalPermissionMode.Custom;

            try
            {
                wcfHost.Open();

                var description = wcfHost.Description;
                foreach (var se in description.Endpoints)
                {
                    logger.InfoFormat("Endpoint - address:  {0}", se.Address);

                    logger.InfoFormat("           binding:  {0}", se.Binding.Name);
                    logger.InfoFormat("           contract: {0}", se.Contract.Name);
                }
            }
            catch (Exception e)
            {
                logger.Fatal("Error loading Server Config", e);
                // Rethrows after logging, so PublishServer stops before it records the new
                // publisher and logic.
                throw;
            }
        }

        #endregion

        #region IRvmPublicApi Members

        /// <summary>
        /// Gives the same result as the IfModifiedSince variant called with no date.
        /// </summary>
        public RvmRestrictionSettings GetRvmRestrictionForInstance(Guid guidId)
        {
            return GetRvmRestrictionForInstanceIfModifiedSince(guidId, null);
        }

        public void UpdateRestrictionWithoutServerUrl(string serverUrl)
        {
            PublishedRvmPublicApi.UpdateRestrictionWithoutServerUrl(serverUrl);
        }

        public bool IsServerSupportNetCreateProvisionPackage()
        {
            return PublishedRvmPublicApi.IsServerSupportsNetCreateProvisionPackage();
        }

        public RvmRestrictionSettings GetRvmRestrictionForInstanceIfModifiedSince(Guid guidId, DateTime? ifModifiedSince)
        {
            return PublishedRvmPublicApi.GetRvmRestrictionForInstance(guidId, ifModifiedSince);
        }

        public void UpdateInstanceStatus(Guid id, RvmInstanceStatus instanceStatus)
        {
            PublishedRvmPublicApi.UpdateInstanceStatus(id, instanceStatus);
        }

        #endregion
    }
}
