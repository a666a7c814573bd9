/*
 * Forwards each notification request to one teller object, created in the constructor and reused
 * by every call. Each method logs the call at info level, then catches TellerException and logs it
 * as a warning instead of letting it reach the caller. The void methods therefore give no sign of
 * failure, while RequestPolicy reports failure by returning null. Exceptions of any other type are
 * not caught and pass through unchanged.
 */
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Notification
{
    public class TellerLogic : ITellerLogic
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (TellerLogic));
        private readonly ITeller teller;

        public TellerLogic()
        {
            // Created once per TellerLogic instance, so every method below talks to the same
            // teller.
            teller = T.Self.CreateTeller();
        }

        public void UploadNow()
        {
            logger.Info("UploadNow");
            try
            {
                teller.UploadNow();
            }
            catch (TellerException e)
            {
                logger.WarnFormat("UploadNow caught a TellerException: {0}", e);
            }
        }

        public void Snooze(int snoozeMs, string username)
        {
            logger.InfoFormat("Snooze {0} {1}", snoozeMs, username);
            try
            {
                teller.Snooze(snoozeMs, username);
            }
            catch (TellerException e)
            {
                logger.WarnFormat("Snooze caught a TellerException: {0}", e);
            }
        }

        public void CancelPendingIo()
        {
            logger.Info("CancelPendingIo");
            try
            {
                teller.CancelPendingIo();
            }
            catch (TellerException e)
            {
                logger.WarnFormat("CancelPendingIo caught a TellerException: {0}", e);
            }
        }

        public void CancelPendingIoForProcess(uint requestorPid)
        {
            logger.Info("CancelPendingIoForProcess");
            try
            {
                // The requestor process id travels with the call, so only that process's pending
                // I/O is targeted, unlike CancelPendingIo.
                teller.CancelPendingIoForProcess(requestorPid);
            }
            catch (TellerException e)
            {
                // Unlike the other handlers, this warning also records the process id, so the
                // failing request can be identified.
                logger.WarnFormat("CancelPendingIoForProcess {0} caught a TellerException: {1}", requestorPid, e);
            }
        }

        public void SupplyCredentials(string sid, string userName, string password, AuthenticateType type)
        {
            // Only the method name is logged here; none of the arguments, including the password,
            // are written to the log.
            logger.Info("SupplyCredentials");
            try
            {
                teller.SupplyCredentials(sid, userName, password, type);
            }
            catch (TellerException e)
            {
                logger.WarnFormat("SupplyCredentials caught a TellerException: {0}", e);
            }
        }

        public void CheckWebAccessActivation(string sid)
        {
            logger.InfoFormat("CheckWebAccessActivation {0}", sid);
            try
            {
                teller.CheckWebAccessActivation(sid);
            }
            catch (TellerException e)
            {
                logger.WarnFormat("CheckWebAccessActivation caught a TellerException: {0}", e);
            }
        }

        public DesktopPolicy RequestPolicy()
        {
            logger.InfoFormat("RequestPolicy");
            try
            {
                return teller.RequestPolicy();
            }
            catch (TellerException e)
            {
                logger.WarnFormat("RequestPolicy caught a TellerException: {0}", e);
                // Null here means the teller threw a TellerException, so callers must check for
                // null before reading the policy.
                return null;
            }
        }
    }
}
