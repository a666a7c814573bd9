using System.Net;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Events;
using Ralsalia.Common.Logger;
using Ralsalia.Net;
using Ralsalia.Net.Transport;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Server.Common.Server;
using Ralsalia.Server.Server.Net.Transport;

namespace Ralsalia.Server.Server.Net
{
    /// <summary>
    /// Makes the server reachable for agents: a listener on the configured address and port
    /// (serverBindAddress, serverBindPort), over TLS when useSslTransport is set, whose accepted
    /// channels are served by the server core. Publishing again replaces the listener.
    /// </summary>
    public class ServerTcpPublisher : IServerPublisher
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ServerTcpPublisher));

        private const int Backlog = 100;

        private readonly IEventLogger eventLogger;
        private readonly object padlock = new object();
        private Listener listener;
        private string publishedSettings;

        public ServerTcpPublisher(IEventLogger eventLogger)
        {
            this.eventLogger = eventLogger;
        }

        public bool IsPublished
        {
            get { lock (padlock) { return listener != null; } }
        }

        public bool Republish(ILocalServer server, INetEnvironment netEnvironment)
        {
            lock (padlock)
            {
                CloseListener();
                string address = ConfigEnvironment.GetConfigString(ConfigParameter.ServerBindAddress, string.Empty);
                int port = (int)ConfigEnvironment.GetConfigNumericLong(ConfigParameter.ServerBindPort);
                bool useSsl = ConfigEnvironment.GetConfigBool(ConfigParameter.UseSslTransport, false);
                IPAddress ip = string.IsNullOrEmpty(address) ? IPAddress.Any : NetUtils.ResolveIpAddress(address);
                if (ip == null)
                {
                    logger.ErrorFormat("Unable to resolve the server bind address '{0}'", address);
                    return false;
                }

                ISocket socket = useSsl ? (ISocket)new ServerSslSocketWrapper(eventLogger) : new TcpSocketWrapper();
                eventLogger.ReportEvent(EventSeverity.Info,
                    useSsl ? ServerEventMajorCode.SERVER_TRANSPORT_IS_SSL : ServerEventMajorCode.SERVER_TRANSPORT_IS_TCP, ServerEventMinorCode.NONE);
                string portText = port.ToString(System.Globalization.CultureInfo.InvariantCulture);
                var callbacks = new PublisherCallbackManager(
                    () => eventLogger.ReportEvent(EventSeverity.Info, ServerEventMajorCode.SERVER_STARTED_LISTEN, ServerEventMinorCode.PORT_NUMBER, portText),
                    () => eventLogger.ReportEvent(EventSeverity.Critical, ServerEventMajorCode.SERVER_FAILED_TO_BIND, ServerEventMinorCode.PORT_NUMBER, portText));
                listener = new Listener(socket, new IPEndPoint(ip, port), Backlog, new DefaultProtocolFactory(),
                    new TransportAgentHandlerFactory(server), new TransportUpgradeHandlerFactory(server), netEnvironment, callbacks);
                publishedSettings = CurrentSettings();
                logger.InfoFormat("Server published at {0}:{1} ({2})", ip, port, useSsl ? "TLS" : "TCP");
                return true;
            }
        }

        public void Unpublish()
        {
            lock (padlock)
            {
                if (listener == null)
                {
                    return;
                }
                CloseListener();
                eventLogger.ReportEvent(EventSeverity.Warning, ServerEventMajorCode.SERVER_STOPPED_LISTEN, ServerEventMinorCode.NONE);
                logger.Info("Server unpublished");
            }
        }

        /// <summary>
        /// Whether the bind settings changed since the server was published.
        /// </summary>
        public bool ShouldRepublish()
        {
            lock (padlock)
            {
                return listener != null && publishedSettings != CurrentSettings();
            }
        }

        public void Shutdown()
        {
            Unpublish();
        }

        private void CloseListener()
        {
            if (listener != null)
            {
                listener.Close();
                listener = null;
            }
        }

        private static string CurrentSettings()
        {
            return ConfigEnvironment.GetConfigString(ConfigParameter.ServerBindAddress, string.Empty) + ":" +
                   ConfigEnvironment.GetConfigString(ConfigParameter.ServerBindPort, string.Empty) + ":" +
                   ConfigEnvironment.GetConfigString(ConfigParameter.UseSslTransport, string.Empty);
        }
    }
}
