/*
 * Receives upgrade calls from a remote agent over the RPC transport and forwards them to the local
 * server, passing itself as the caller. DownloadInstaller and ReportEvent each run their server
 * call through SafeExecute with a separate Exception handler. A failed download is reported back
 * through the agent proxy stored by SetUpgradeCallback, so that method must run before such a
 * failure occurs. A failed event report is swallowed. The connection callbacks keep no state, and
 * disconnect completes at once.
 */
using System;
using System.Net.Sockets;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Net.Client.Upgrade;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Net.Transport;
using Ralsalia.Server.Common.Server;

namespace Ralsalia.Server.Server
{
    public class UpgradeServerTransportConnector : IRpcDispatchable, IUpgradeServer, IUpgradeServerConnector
    {
        private readonly ILocalServer server;
        /// <summary>
        /// Stays null until SetUpgradeCallback runs; both the download failure path and Callback
        /// read it.
        /// </summary>
        private UpgradeAgentTransportProxy clientUpgradeProxy;

        public UpgradeServerTransportConnector(ILocalServer server)
        {
            this.server = server;
        }

        private ILocalServer ConnectedServer => this.server;

        public void OnConnect()
        {
        }

        public void OnConnectFailure(SocketError status)
        {
        }

        public void OnDisconnect(AbortCompletedCallback abortCallback)
        {
            // Nothing needs tearing down, so the abort is reported complete at once.
            abortCallback.Invoke();
        }

        public bool MethodPerformsReceiveNextManually(MessageOpcode opcode)
        {
            // Returns false for every opcode.
            return false;
        }

        public void SetUpgradeCallback(UpgradeAgentTransportProxy proxy)
        {
            this.clientUpgradeProxy = proxy;
        }

        public void DownloadInstaller(long requestId, NamedValue[] values)
        {
            // If the server call fails, the second delegate sends the agent a Failure completion
            // for the same requestId, so the agent is not left waiting.
            AbstractServerConnector.SafeExecute(
                () => ConnectedServer.DownloadInstaller(this, requestId, values),
                _ => this.clientUpgradeProxy.XmitComplete(requestId, UpgradeError.Failure),
                "DownloadInstaller");
        }

        public void ReportEvent(long requestId, UpgradeServerEventType eventType, UpgradeServerEventSeverity eventSeverity, DateTime universalTime, long shortDescription, long longDescription, string exceptionDescription)
        {
            // Both mappings run before SafeExecute, so an unmapped enum value throws
            // ArgumentException straight to the caller instead of reaching the ignoring handler.
            var serverEventType = ToServerEventType(eventType);
            var serverEventSeverity = ToServerEventSeverity(eventSeverity);

            AbstractServerConnector.SafeExecute(
                () => ConnectedServer.ReportInstallerEvent(this, requestId, serverEventType, serverEventSeverity, shortDescription, longDescription, exceptionDescription),
                DoNothing<Exception>,
                "ReportInstallerEvent");
        }

        /// <summary>
        /// Maps only Info, Warning and Critical; any other value throws.
        /// </summary>
        private static EventSeverity ToServerEventSeverity(UpgradeServerEventSeverity upgradeServerEventSeverity)
        {
            switch (upgradeServerEventSeverity)
            {
                case UpgradeServerEventSeverity.Info:
                    return EventSeverity.Info;
                case UpgradeServerEventSeverity.Warning:
                    return EventSeverity.Warning;
                case UpgradeServerEventSeverity.Critical:
                    return EventSeverity.Critical;
                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Maps only Server and Clients; any other value throws.
        /// </summary>
        private static EventType ToServerEventType(UpgradeServerEventType upgradeServerEventType)
        {
            switch (upgradeServerEventType)
            {
                case UpgradeServerEventType.Server:
                    return EventType.Server;
                case UpgradeServerEventType.Clients:
                    return EventType.Clients;
                default:
                    throw new ArgumentException();
            }
        }

        private static void DoNothing<T>(T param)
        {
        }

        /// <summary>
        /// Exposes the same proxy the failure path uses, so it is null until SetUpgradeCallback has
        /// run.
        /// </summary>
        public IUpgradeAgentChannel Callback => this.clientUpgradeProxy;

        /// <summary>
        /// These identity values are plain settable properties that this class itself never
        /// assigns.
        /// </summary>
        public ContainerId ContainerId { get; set; }

        public string Bios { get; set; }

        public string HardwareId { get; set; }

        public string UniqueId { get; set; }
    }
}
