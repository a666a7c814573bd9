/*
 * Represents the agent with no server connection: Connected is false and every inherited request
 * fails with NetworkError, while the base defaults still forward Authenticate, Disconnect,
 * shutdown, connected-client updates and offline-cache building. Installer downloads and event
 * reports are also forwarded, so both reach the target while disconnected; completion hooks and
 * status updates are only logged.
 */
using Ralsalia.Common.Logger;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Agent
{
    /// <summary>
    /// Implements the agent behavior while disconnected from the server.
    /// </summary>
    public class DisconnectedAgentState : AgentState
    {
        private static readonly ILogger logger =
            LogFactory.GetLogger(typeof(DisconnectedAgentState));

        /// <summary>
        /// NetworkError tells callers the request failed for lack of a connection; for example
        /// GetPolicy calls back with NetworkError and a null policy.
        /// </summary>
        public DisconnectedAgentState(IAgentStateTarget agent)
            : base(agent, ServerError.NetworkError)
        {
        }

        public override bool Connected
        {
            get { return false; }
        }

        /// <summary>
        /// Completion hooks are only logged here and cause no state change.
        /// </summary>
        public override void DownloadComplete()
        {
            logger.Debug("Called DownloadComplete while in DisconnectedAgentState.");
        }

        public override void UploadComplete()
        {
            logger.Debug("Called UploadComplete while in DisconnectedAgentState.");
        }

        public override void RestoreComplete()
        {
            logger.Debug("Called RestoreComplete while in DisconnectedAgentState.");
        }

        public override void UpdateStatus(DesktopServiceStatus newStatus)
        {
            logger.VerboseFormat("Called UpdateStatus while in DisconnectedAgentState.");
        }

        public override void DownloadInstaller(Ralsalia.Common.FileSystem.IFileStream stream,
                                               System.Action<ServerError> callback)
        {
            // Forwarded instead of rejected with NetworkError, so fetching the installer is left
            // to the target even while disconnected.
            agent.StateDownloadInstaller(stream, callback);
        }

        public override void ReportEvent(Common.Events.EventType eventType, Common.Events.EventSeverity eventSeverity, long shortDescription, long longDescription, string exceptionDescription, System.TimeSpan timeOffset, System.Action<ServerError> callback)
        {
            // Events are passed to the target rather than failed with NetworkError, so they can be
            // reported while disconnected.
            agent.StateReportEvent(eventType, eventSeverity, shortDescription, longDescription, exceptionDescription, timeOffset, callback);
        }

        public override string ToString()
        {
            return typeof(DisconnectedAgentState).Name;
        }
    }
}
