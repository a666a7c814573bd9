/*
 * Asks the server whether the user identified by sid needs web access activation. Only when the
 * reply succeeds and says activation is needed is the server's customized message passed to the
 * notifier as an activation request. A failed reply, or a user who needs no activation, ends with
 * just a debug log.
 */
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;


namespace Ralsalia.Desktop.Service
{
    public class WebAccessActivation
    {
        readonly ILogger logger = LogFactory.GetLogger(typeof(WebAccessActivation));

        public void CheckWebAccessActivation(string sid)
        {
            T.Self.GetAgent().NeedsWebAccessActivation(sid, OnNeedsWebAccessActivationCompleted);
        }

        public void OnNeedsWebAccessActivationCompleted(ServerError error, WebAccessActivationInfo info)
        {
            logger.DebugFormat("OnNeedsWebAccessActivationCompleted: {0}", error.ErrorCode);
            if (error.ErrorCode != ServerError.Code.Success)
            {
                return;
            }
            if (!info.NeedsActivation)
            {
                logger.DebugFormat("OnNeedsWebAccessActivationCompleted: User doesn't need web access activation.");
                return;
            }

            T.Self.GetSafeNotifier().RequestWebAccessActivation(info.CustomizedMessage);
        }
    }
}
