/*
 * Passes a user's credentials to the agent for activation and reports the server's result through
 * the notifier. The password is scrambled before it leaves SupplyCredentials. The agent is asked
 * to create a CVD only when the type is CreateCvd, and it reports back through OnActivate.
 */
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Notification;

namespace Ralsalia.Desktop.Service
{
    public class AutoCvdCreation
    {
        private IScrambler scrambler;
        private readonly ILogger logger = LogFactory.GetLogger(typeof(AutoCvdCreation));

        public AutoCvdCreation()
        {
            scrambler = T.Self.CreateScrambler();
        }

        public void SupplyCredentials(string sid, string userName, string password, AuthenticateType type)
        {
            T.Self.GetAgent().Activate(
                sid,
                userName,
                scrambler.Scramble(password),
                type == AuthenticateType.CreateCvd,
                OnActivate);
        }

        public void OnActivate(ServerError error)
        {
            INotifier notifier = T.Self.GetSafeNotifier();
            // Only Code.Success counts as success. Every other code goes to the failure
            // notification along with the full error.
            if (error.ErrorCode == ServerError.Code.Success)
            {
                notifier.OnActivateSuccess();
            }
            else
            {
                notifier.OnActivateFailure(error);
            }
        }
    }
}
