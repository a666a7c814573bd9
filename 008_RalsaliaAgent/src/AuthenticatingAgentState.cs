/*
 * Represents the agent while authentication is under way: it reports itself as not connected,
 * refuses a further Authenticate with InvalidAgentState, answers Activate with NetworkError, and
 * lets every other inherited request fail with InvalidAgentState. Completion hooks and status
 * updates are only logged and leave the state unchanged.
 */
using Ralsalia.Common.Logger;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Agent
{
    public class AuthenticatingAgentState : AgentState
    {
        private static readonly ILogger logger =
            LogFactory.GetLogger(typeof(AuthenticatingAgentState));

        /// <summary>
        /// Passing InvalidAgentState makes each inherited request fail with that status; for
        /// example GetPolicy calls back with InvalidAgentState and a null policy.
        /// </summary>
        public AuthenticatingAgentState(IAgentStateTarget agent)
            : base(agent, ServerError.InvalidAgentState)
        {
        }

        /// <summary>
        /// Returns false, the same as the disconnected state, so callers do not treat the agent as
        /// connected here.
        /// </summary>
        public override bool Connected
        {
            get { return false; }
        }

        public override void Authenticate(Common.SerializedObjects.ContainerCharacteristics characteristics, System.Action<ServerError, Common.SerializedObjects.AuthenticationInfo> callback, string serverHost)
        {
            // Builds a fresh ServerError from the code instead of reusing the shared instance, and
            // passes null authentication info.
            callback(new ServerError(ServerError.Code.InvalidAgentState), null);
        }

        public override void Activate(string localUserSid, string activationUser, string activationPassword, bool autoCreate, System.Action<ServerError> callback)
        {
            // Activation is answered with NetworkError rather than this state's InvalidAgentState,
            // so callers see it as if the server could not be reached.
            callback(ServerError.NetworkError);
        }

        /// <summary>
        ///  Implements what is required on a download finishing, depending on state.
        /// </summary>
        public override void DownloadComplete()
        {
            logger.Debug("Called DownloadComplete while in AuthenticatingAgentState.");
        }

        /// <summary>
        ///  Implements what is required on an upload finishing, depending on state.
        /// </summary>
        public override void UploadComplete()
        {
            logger.Debug("Called UploadComplete while in AuthenticatingAgentState.");
        }

        /// <summary>
        ///  Implements what is required on a restore finishing, depending on state.
        /// </summary>
        public override void RestoreComplete()
        {
            logger.Debug("Called RestoreComplete while in AuthenticatingAgentState.");
        }

        /// <summary>
        /// Overrides the base warning with verbose-level logging, so status updates here do not
        /// raise warnings.
        /// </summary>
        public override void UpdateStatus(DesktopServiceStatus newStatus)
        {
            logger.VerboseFormat("Called UpdateStatus while in DisconnectedAgentState.");
        }

        public override string ToString()
        {
            return typeof(AuthenticatingAgentState).Name;
        }
    }
}
