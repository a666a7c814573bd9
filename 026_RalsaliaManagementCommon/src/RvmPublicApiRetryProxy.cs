/*
 * Wraps RvmPublicApiProxy to retry restriction-settings requests after failures, replacing the
 * underlying proxy with a new one each time. The stored address lets Reconnect build an identical
 * proxy, and a counter of consecutive failures decides when to give up.
 * GetRvmRestrictionForInstanceIfModifiedSince, and GetRvmRestrictionForInstance through it, run
 * inside RunRetries. The remaining API methods call the current proxy once.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Security;
using Ralsalia.Common.Events;
using Ralsalia.Common.Logger;

namespace Ralsalia.Management.Common
{
    public class RvmPublicApiRetryProxy : IRvmPublicApiProxy
    {
        /// <summary>
        /// The number of failures allowed before giving up: with 3, a call is attempted up to four
        /// times.
        /// </summary>
        private const int MaxRetries = 3;

        private readonly string address;

        /// <summary>
        /// Counts consecutive failures; a success or giving up resets it, so the limit applies to
        /// one call's failure streak and not to the object's lifetime.
        /// </summary>
        private int countRetry;

        /// <summary>
        /// Replaced by Reconnect after each failure. The retried lambda reads this field on every
        /// attempt, so each retry uses the new proxy.
        /// </summary>
        private RvmPublicApiProxy decoratedApi;

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(RvmPublicApiRetryProxy));

        #region ctor

        public RvmPublicApiRetryProxy()
        {
            this.address = null;
            decoratedApi = new RvmPublicApiProxy();
        }
        
        public RvmPublicApiRetryProxy(string address)
        {
            this.address = address;
            decoratedApi = new RvmPublicApiProxy(address);
        }

        #endregion
        
        #region Control methods

        public void Dispose()
        {
            CloseChannel();
        }

        /// <summary>
        /// Loops until func succeeds or an exception escapes. Server faults pass through unchanged,
        /// access denial is converted to a fault, and any other exception goes to Retry.
        /// </summary>
        private T RunRetries<T>(Func<T> func)
        {
            while (true)
            {
                try
                {
                    T returnValue = func();
                    ValidTry();
                    return returnValue;
                }
                catch (FaultException<ManagementServerFaultCode> fe)
                {
                    logger.DebugFormat("FaultException ({0}) - passing thru", fe.Message);
                    throw;
                }
                catch (SecurityAccessDeniedException sade)
                {
                    logger.DebugFormat("SecurityAccessDeniedException ({0}) - rethrowing with relevant error code", sade.Message);
                    // Access denial becomes the same fault type callers already handle, with the
                    // authentication-failed major code.
                    throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(ServerEventMajorCode.AUTHENTICATION_FAILED, ServerEventMinorCode.NONE));
                }
                catch (Exception e)
                {
                    logger.DebugFormat("General exception ({0}), retrying...", e.Message);
                    if (!Retry(e))
                    {
                        logger.Debug("Exception, Retry failed", e);
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Closes the old channel and builds a new proxy before counting, so even a final failure
        /// leaves a fresh proxy. With MaxRetries 3, the fourth consecutive failure raises
        /// countRetry to 4, resets it to 0 and returns false.
        /// </summary>
        private bool Retry(Exception e)
        {
            CloseChannel();
            Reconnect();
            countRetry++;
            if (countRetry > MaxRetries)
            {
                countRetry = 0;
                return false;
            }

            return true;
        }

        private void Reconnect()
        {
            if (address != null)
            {
                decoratedApi = new RvmPublicApiProxy(address);
            }
            else
            {
                decoratedApi = new RvmPublicApiProxy();
            }
        }

        private void ValidTry()
        {
            countRetry = 0;
        }

        /// <summary>
        /// Disposes the current proxy. Only a CommunicationObjectFaultedException carrying the
        /// faulted service channel message goes unlogged; any other exception is logged as an
        /// error.
        /// </summary>
        public void CloseChannel()
        {
            try
            {
                decoratedApi.Dispose();
            }
            catch (Exception e)
            {
                if (!(e is CommunicationObjectFaultedException) || !e.Message.Contains("The communication object, System.ServiceModel.Channels.ServiceChannel, cannot be used for communication because it is in the Faulted state."))
                {
                    logger.Error("Error closing channel", e);
                }
            }
        }

        #endregion

        #region IRvmPublicApi Methods

        /// <summary>
        /// Called once on the current proxy with no retry, so any failure goes straight to the
        /// caller.
        /// </summary>
        public void UpdateInstanceStatus(Guid id, RvmInstanceStatus instanceStatus)
        {
            decoratedApi.UpdateInstanceStatus(id, instanceStatus);
        }

        public RvmRestrictionSettings GetRvmRestrictionForInstance(Guid guidId)
        {
            return GetRvmRestrictionForInstanceIfModifiedSince(guidId, null);
        }

        public RvmRestrictionSettings GetRvmRestrictionForInstanceIfModifiedSince(Guid guidId, DateTime? ifModifiedSince)
        {
            return RunRetries(() => decoratedApi.GetRvmRestrictionForInstanceIfModifiedSince(guidId, ifModifiedSince));
        }

        public void UpdateRestrictionWithoutServerUrl(string serverUrl)
        {
            decoratedApi.UpdateRestrictionWithoutServerUrl(serverUrl);
        }

        public bool IsServerSupportNetCreateProvisionPackage()
        {
            return decoratedApi.IsServerSupportNetCreateProvisionPackage();
        }
        #endregion
    }
}
