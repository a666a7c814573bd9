using log4net;
using System;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Resources;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common
{
    /// <summary>
    /// Wraps a WCF proxy whose channel backs DecoratedAdminApi; a failed call replaces the proxy,
    /// and at most two retries in a row are allowed until a success resets the count.
    /// </summary>
    public class AdminApiLoader : AdminApiRetryProxy, IAdminApiLoader, IAdminApi, IDisposable
    {
        /// <summary>
        /// Number of attempts.
        /// </summary>
        private int countRetry;

        /// <summary>
        /// The Admin API proxy instance
        /// </summary>
        private AdminApiProxy adminApiProxy = null;

        /// <summary>
        /// Initializes a new instance of the AdminApiLoader class.
        /// </summary>
        public AdminApiLoader()
        {
            LoadAdminApi();
        }

        /// <summary>
        /// Gets the admin API.
        /// </summary>
        /// <value>The admin API.</value>
        public IAdminApi AdminApi { get { return this; } }

        /// <summary>
        /// Connects to AdminApi.
        /// </summary>
        private void LoadAdminApi()
        {
            adminApiProxy = new AdminApiProxy();
            DecoratedAdminApi = adminApiProxy.AdminApiChannel;
        }

        /// <summary>
        /// Retries the specified e.
        /// </summary>
        /// <param name="e">
        /// The e.
        /// </param>
        /// <param name="shouldRetry">
        /// The should retry.
        /// </param>
        /// <returns>
        /// Returns true if it is possible to retry.
        /// </returns>
        protected override bool Retry(Exception e, bool shouldRetry)
        {
            // Fatal exceptions propagate before any reconnect happens.
            ExceptionUtils.ReThrowExceptionIfFatal(e);
            // The old proxy is closed even when no retry follows, so a fresh channel is always in
            // place for the next call.
            CloseChannel();            
            LoadAdminApi();
            if (!shouldRetry)
            {
                return false;
            }

            // The first and second failures return true; the third returns false unless ValidTry
            // has reset the count since. Giving up resets it too, for the next call.
            countRetry++;
            if (countRetry > 2)
            {
                countRetry = 0;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Valids the try.
        /// </summary>
        protected override void ValidTry()
        {
            // A successful call restores the full retry allowance.
            countRetry = 0;
        }

        /// <summary>
        /// Closes channel.
        /// </summary>
        public void CloseChannel()
        {
            try
            {
                // Close on a faulted channel throws, so faulted channels are aborted instead.
                if (adminApiProxy.State != CommunicationState.Faulted)
                {
                    adminApiProxy.Close();
                }
                else
                {
                    logger.Debug("Closing faulted WCF channel");
                    adminApiProxy.Abort();
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so closing never masks the original failure or
                // stops the reconnect.
                logger.Error("Error closing WCF channel", e);
            }
        }

        public void Dispose() {
            CloseChannel();
        }
    }
}
