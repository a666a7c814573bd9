using System;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.PresentationShell
{
    /// <summary>
    /// Dynamic loader that supports retries as well.
    /// It is actually a decorator for IAdminApi
    /// </summary>
    public class AdminApiLoader : AdminApiRetryProxy
    {
        
        private int countRetry ; //we only want limited retries
        private string serverIP;
        private AdminApiProxy adminApiProxy;

        public AdminApiLoader()
        {
            // Default management port; it has no public setter, so only ServerIP varies the
            // address.
            ServerPort = 8443;
        }

        public string ServerIP
        {
            get { return serverIP; }
            set
            {
                // Null or empty falls back to "localhost", so the getter never returns empty once
                // set.
                if (String.IsNullOrEmpty(value))
                    serverIP = "localhost";
                else
                {
                    serverIP = value;
                }
            }
        }

        private int ServerPort { get; set; }

        public IAdminApi AdminApi 
        {
            get { return this; }
        }

        public void LoadAdminApi()
        {
            // Replaces the previous proxy without closing it; callers close it first, as Retry
            // does.
            string address = AdminApiProxy.ConstructAddress(ServerIP, ServerPort);
            adminApiProxy = new AdminApiProxy(address);
            DecoratedAdminApi = adminApiProxy.AdminApiChannel;
        }

        #region Overrides of AdminApiRetryProxy 

        /// <summary>
        /// Channel is always closed and reloaded, even when no retry follows, so the next call gets
        /// a fresh channel. Fatal exceptions are rethrown first, before any reconnect.
        /// </summary>
        protected override bool Retry(Exception e, bool shouldRetry)
        {
            ExceptionUtils.ReThrowExceptionIfFatal(e);
            CloseChannel();
            LoadAdminApi();
            if (!shouldRetry)
                return false;
            // Counter is reset by ValidTry or on giving up, so with a limit of 2 a call is retried
            // at most twice after consecutive failures.
            countRetry++;
            if (countRetry > 2)
            {
                countRetry = 0;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Called on success; resets the retry budget so later failures get their own two retries.
        /// </summary>
        protected override void ValidTry()
        {
            countRetry = 0;
        }

        #endregion

        /// <summary>
        /// Precondition: LoadAdminApi has run, otherwise adminApiProxy is null and the resulting
        /// exception is only logged.
        /// </summary>
        public void CloseChannel()
        {
            try
            {
                adminApiProxy.Close();
            }
            catch (Exception e)
            {
                if (e is CommunicationObjectFaultedException)
                {
                    // Matched by message text, so a localized or reworded framework message falls
                    // through to the error log.
                    if (e.Message.Contains("The communication object, System.ServiceModel.Channels.ServiceChannel, cannot be used for communication because it is in the Faulted state."))
                    {
                        // The channel is already faulted, so it just cannot be closed
                        return;
                    }
                }
            
                logger.Error("Error closing channel", e);
            }
        }
    }
}
