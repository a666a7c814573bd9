/*
 * Connects the agent to a server over the transport layer and reports the outcome through the
 * callbacks passed to Connect. Connect resolves the host and picks gateway or server mode from the
 * gateway cache. It then builds a control socket and a data socket (SSL or plain TCP), the RPC
 * handlers and a Connector. AgentWrapper routes the socket-level connect result back into
 * OnConnect, which branches on the negotiation result. Success reports the callback proxy, a
 * version mismatch hands off to the upgrade callback, a gateway hint triggers a reconnect in
 * gateway mode, and anything else reports failure and disposes the sockets. A host found to be a
 * gateway is cached, so later connects start in gateway mode.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Net;
using Ralsalia.Net.Client;
using Ralsalia.Net.Client.Upgrade;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Net.DataTransfer.TransferStreams;
using Ralsalia.Net.Throttling;
using Ralsalia.Net.Transport;

namespace Ralsalia.Agent
{
    public sealed class TransportConnector : IConnector
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (TransportConnector));
        /// <summary>
        /// Remembers which host and address pairs are gateways; it is read in Connect and written
        /// by SetIsGateway.
        /// </summary>
        private readonly IGatewayCache gatewayCache;
        private RpcChannelEventHandler<IRemoteAgent, IAgentDispatcher, IRemoteServerChannel, RemoteServerTransportProxy> agentHandler;
        private RpcChannelEventHandler<IUpgradeAgent, IUpgradeAgentDispatcher, IUpgradeServerChannel, RemoteUpgradeServerTransportProxy> upgradeHandler;
        private OnAgentConnection onAgentConnection;
        private OnUpgradeAgentConnection onUpgradeAgentConnection;
        /// <summary>
        /// Rebuilt by each InternalConnect, and OnConnect reads ServerNegotiationResult from the
        /// most recent one.
        /// </summary>
        private Connector transportConnector;
        private RawConnections connections;
        private IPEndPoint endpoint;
        private readonly string host;
        private readonly int port;
        private readonly INetEnvironment netEnvironment;
        // does not support changes in configuration while connected
        private readonly bool useSslTransport;
        /// <summary>
        /// Mode of the current attempt; within one Connect it can change only from false to true.
        /// </summary>
        private bool isGateway;
        private RemoteServerTransportProxy remoteServer;
        private EventHandler onDisconnect;
        private IRemoteAgent agent;
        private IUpgradeAgent upgradeAgent;

        public TransportConnector(string host, int port, INetEnvironment netEnvironment)
        {
            this.host = host;
            this.port = port;
            this.netEnvironment = netEnvironment;
            gatewayCache = netEnvironment.GatewayCache;
            useSslTransport = ShouldUseSslTransport();
        }

        /// <summary>
        /// Mirage server configuration, when available, takes precedence; otherwise the
        /// useSslTransport config value decides, defaulting to plain TCP. The result is read once,
        /// in the constructor.
        /// </summary>
        private static bool ShouldUseSslTransport()
        {
            var mirageConfig = new ViewAgentMirageConfiguration();
            if (mirageConfig.MirageServerConfigAvailable)
            {
                return mirageConfig.MirageUseSslTransport;
            }
            return ConfigEnvironment.GetConfigBool("useSslTransport", false);
        }

        public void Connect(IRemoteAgent agent, IUpgradeAgent upgradeAgent, OnAgentConnection onAgentConnection,
            OnUpgradeAgentConnection onUpgradeAgentConnection, EventHandler onDisconnect)
        {
            this.onAgentConnection = onAgentConnection;
            this.onUpgradeAgentConnection = onUpgradeAgentConnection;
            this.onDisconnect = onDisconnect;
            this.agent = agent;
            this.upgradeAgent = upgradeAgent;
            // A host that cannot be resolved is reported as a failure with triedGatewayConnect set
            // to false, and no sockets are created.
            endpoint = NetUtils.ResolveServer(host, port);
            if (endpoint == null)
            {
                FailedConnection(false);
                return;
            }
            // The cache lets a host already known as a gateway go straight to gateway mode,
            // skipping the GatewayWrongFormat round trip.
            isGateway = gatewayCache.IsCachedGateway(host, endpoint.Address);
            InternalConnect(isGateway);
        }

        /// <summary>
        /// Failure is reported through the agent callback with a null proxy and a null endpoint;
        /// the flag tells whether gateway mode was in effect.
        /// </summary>
        private void FailedConnection(bool triedGatewayConnect)
        {
            onAgentConnection(null, null, triedGatewayConnect);
        }

        private void InternalConnect(bool isGateway)
        {
            // Wrapping routes socket connect success or failure back to OnConnect, and sends
            // disconnects to the caller's onDisconnect handler.
            var wrappedAgent = new AgentWrapper(agent, OnConnect, onDisconnect);
            var wrappedUpgradeAgent = new UpgradeAgentWrapper(upgradeAgent, OnConnect, onDisconnect);
            if (isGateway)
            {
                logger.DebugFormat("Connecting to {0}:{1}... as Gateway mode", endpoint.Address, endpoint.Port);
            }
            else
            {
                logger.DebugFormat("Connecting to {0}:{1}... as Server mode", endpoint.Address, endpoint.Port);
            }
            // Each attempt opens a new control and data socket pair; OnConnect disposes the
            // previous pair before it reconnects.
            connections = CreateSockets(endpoint, useSslTransport);
            remoteServer = new RemoteServerTransportProxy();
            agentHandler = new RpcChannelEventHandler<IRemoteAgent, IAgentDispatcher, IRemoteServerChannel, RemoteServerTransportProxy>(wrappedAgent, remoteServer);
            upgradeHandler = new RpcChannelEventHandler<IUpgradeAgent, IUpgradeAgentDispatcher, IUpgradeServerChannel, RemoteUpgradeServerTransportProxy>(wrappedUpgradeAgent, new RemoteUpgradeServerTransportProxy());
            // Only gateway mode authenticates against the gateway; a direct server connection
            // passes no authenticator.
            var authenticator = isGateway ? netEnvironment.CreateGatewayAuthenticator() : null;
            transportConnector = new Connector(connections, authenticator, netEnvironment.CreateProtocolNegotiator(),
                new DefaultProtocolFactory(), agentHandler, upgradeHandler, netEnvironment.LinkRateLimiter,
                netEnvironment.RandomGenerator);
            transportConnector.Connect();
        }

        private void OnConnect(ServerError status)
        {
            // The decision uses the connector's ServerNegotiationResult, not the status argument.
            // On success, the channel is tagged for client-to-server statistics, and the caller
            // gets the callback proxy plus the control socket's local endpoint while the sockets
            // stay open.
            if (transportConnector.ServerNegotiationResult == ServerError.Success)
            {
                logger.TraceFormat("OnConnect succeeded with status Success");
                remoteServer.TransportChannel.SetStatContext((long)StatChannelReferenceNumbers.ClientToServer);
                onAgentConnection(agentHandler.CallbackProxy, connections.ControlSocket.Socket.LocalEndPoint, isGateway);
                return;
            }
            // A version that needs an upgrade or is rejected goes to the upgrade callback with the
            // upgrade proxy, and the sockets are not disposed on this path.
            if (transportConnector.ServerNegotiationResult == ServerError.SoftwareVersionNeedUpgrade ||
                transportConnector.ServerNegotiationResult == ServerError.SoftwareVersionRejected)
            {                        
                logger.TraceFormat("OnConnect succeeded, but version is different - initiating upgrade");
                onUpgradeAgentConnection(
                    upgradeHandler.CallbackProxy, transportConnector.ServerNegotiationResult, isGateway);
            }
            // initiate gateway reconnect only in case we were not able to detect the gateway prior to connecting
            // so unnecessary failover would not occur; also if we were able to detect the gateway prior to
            // connecting, gateway might send us GatewayWrongFormat.
            else if (transportConnector.ServerNegotiationResult == ServerError.GatewayWrongFormat && !isGateway)
            {
                logger.Trace("OnConnect succeeded, but need do Gateway authentication, reconnect");
                // Marking gateway mode first caches the host and sets isGateway to true, so a
                // second GatewayWrongFormat on the new attempt can no longer take this branch and
                // loop.
                SetIsGateway(true);
                connections.ControlSocket.Dispose();
                connections.DataSocket.Dispose();
                // The old sockets are disposed before the recursive attempt builds fresh sockets,
                // handlers and a new connector.
                InternalConnect(true);
            }
            else
            {
                logger.TraceFormat("OnConnect failed - closing network connection");
//              If server returns HTTP 502 Coldfusion down during initial gateway resolving
//              or HTTP 404 NotFound, we switch to Gateway mode and reconnect.
//              Also this applies for GatewayResolve errors - e.g. GatewayBadServerResponse
                if (transportConnector.ServerNegotiationResult.IsGatewayError
                    || isGateway && transportConnector.ServerNegotiationResult.ErrorCode == ServerError.Code.ConnectFailure)
                {                    
                    // Gateway errors, or a connect failure while already in gateway mode, are
                    // cached as gateway and handed to the upgrade callback with the error, rather
                    // than reported through FailedConnection.
                    SetIsGateway(true);
                    onUpgradeAgentConnection(
                        upgradeHandler.CallbackProxy, transportConnector.ServerNegotiationResult, isGateway);                    
                }                 
                else
                {                    
                    FailedConnection(isGateway);
                }                
                // Whichever callback ran above, the sockets are closed after it returns.
                connections.ControlSocket.Dispose();
                connections.DataSocket.Dispose();
            }
        }

        /// <summary>
        /// The control and data channels are separate connections to the same endpoint, and the
        /// host name is passed to each wrapper along with the address.
        /// </summary>
        private RawConnections CreateSockets(IPEndPoint remoteEndpoint, bool isSecured)
        {
            if (isSecured)
            {
                logger.InfoFormat("Trying to connect to the server via SSL/TLS");
                var controlSocket =
                    new Ralsalia.Agent.Net.Transport.AgentSslSocketWrapper(remoteEndpoint, host);
                var dataSocket =
                    new Ralsalia.Agent.Net.Transport.AgentSslSocketWrapper(remoteEndpoint, host);
                return new RawConnections(remoteEndpoint, controlSocket, dataSocket);
            }
            
            logger.InfoFormat("Trying to connect to the server via TCP");
            var controlSocket2 =
                new TcpSocketWrapper(remoteEndpoint, host);
            var dataSocket2 =
                new TcpSocketWrapper(remoteEndpoint, host);
            return new RawConnections(remoteEndpoint, controlSocket2, dataSocket2);
        }

        /// <summary>
        /// Setting the flag to true also records the host and its resolved address in the gateway
        /// cache, so the next Connect starts in gateway mode.
        /// </summary>
        private void SetIsGateway(bool isGateway)
        {
            this.isGateway = isGateway;
            if (this.isGateway)
            {
                gatewayCache.CacheGateway(host, endpoint.Address);
            }
        }
    }

    /// <summary>
    /// Adapts an IRemoteAgent to the transport's dispatcher and channel interfaces. Server messages
    /// are forwarded to the agent, while connection events become a ServerError for the connector's
    /// callback or an event for the disconnect handler.
    /// </summary>
    public class AgentWrapper : IAgentDispatcher, IRemoteAgentChannel
    {
        private readonly IRemoteAgent agent;
        private readonly Action<ServerError> callback;
        private readonly EventHandler connectionEventHandler;
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(AgentWrapper));

        public AgentWrapper(IRemoteAgent agent, Action<ServerError> callback, EventHandler connectionEventHandler)
        {
            this.agent = agent;
            this.callback = callback;
            this.connectionEventHandler = connectionEventHandler;
        }

        public void OnAuthenticateComplete(long requestId, ServerError status, AuthenticationInfo authenticationInfo)
        {
            this.agent.OnAuthenticateComplete(requestId, status, authenticationInfo);
        }

        public void OpenStream(long requestId, int streamId, TransferStreamInfo info)
        {
            agent.OpenStream(requestId, streamId, info);
        }

        public void XmitStreamBlock(long requestId, int streamId, byte[] block, bool isLast)
        {
            agent.XmitStreamBlock(requestId, streamId, block, isLast);
        }

        public void OpenStream(long requestId, int streamId, TransferStreamInfo info, RpcSendEventCallback onSentCallback)
        {
        }

        public void XmitStreamBlock(long requestId, int streamId, byte[] block, bool isLast, RpcSendEventCallback onSentCallback)
        {
        }

        public void XmitComplete(long requestId, ServerError status)
        {
            this.agent.XmitComplete(requestId, status);
        }

        public void Wakeup()
        {
            this.agent.Wakeup();
        }

        public void CollectSysReport(long reportToken)
        {
            this.agent.CollectSysReport(reportToken);
        }

        public void BroadcastWakeOnLan(string macs)
        {
            agent.BroadcastWakeOnLan(macs);
        }

        public void OnUploadComplete(long requestId, ServerError status, ImageVersion postVersion)
        {
            this.agent.OnUploadComplete(requestId, status, postVersion);
        }

        public void OnSimpleUploadComplete(long requestId, ServerError status)
        {
            this.agent.OnSimpleUploadComplete(requestId, status);
        }

        public void OnPvdAvailable(long requestId, ServerError status, PvdInfo info)
        {
            this.agent.OnPvdAvailable(requestId, status, info);
        }

        public void OnConfigurationAvailable(long requestId, ServerError status, ServerConfiguration config)
        {
            this.agent.OnConfigurationAvailable(requestId, status, config);
        }

        public void OnPrepareResponse(long requestId, ServerError status, bool manifestExists)
        {
            this.agent.OnPrepareResponse(requestId, status, manifestExists);
        }

        public void OnEventReported(long requestId, ServerError status)
        {
            this.agent.OnEventReported(requestId, status);
        }

        public void OnAbortDownload(long requestId, ServerError status)
        {
            this.agent.OnAbortDownload(requestId, status);
        }

        public void OnSetCvdObjectStarted(long requestId, ServerError status)
        {
            this.agent.OnSetCvdObjectStarted(requestId, status);
        }

        public void OnSetCvdObjectComplete(long requestId, ServerError status)
        {
            this.agent.OnSetCvdObjectComplete(requestId, status);
        }

        public void OnProgressUpdate(long byteCount, long fileCount)
        {
            agent.OnProgressUpdate(byteCount, fileCount);
        }

        public void OnReflectorsAvailable(long requestId, ServerError status, AgentInformation[] reflectors, bool noFallback)
        {
            agent.OnReflectorsAvailable(requestId, status, reflectors, noFallback);
        }

        public void OnBiInfoAvailable(long requestId, ServerError status, BiInfo[] biInfos)
        {
            agent.OnBiInfoAvailable(requestId, status, biInfos);
        }

        public void Restart()
        {
            agent.Restart();
        }

        /// <summary>
        /// Both connect outcomes go to the same callback: success as ServerError.Success, and any
        /// socket error as ServerError.NetworkError.
        /// </summary>
        public void OnConnect()
        {
            logger.DebugFormat("Connection succeeded");
            callback(ServerError.Success);
        }

        public void OnConnectFailure(SocketError status)
        {
            logger.DebugFormat("Connection failed with status {0}", status);
            callback(ServerError.NetworkError);
        }

        /// <summary>
        /// The abort callback runs in finally, so the abort completes even if the disconnect
        /// handler throws; a null handler is skipped.
        /// </summary>
        public void OnDisconnect(AbortCompletedCallback abortCallback)
        {
            try
            {
                logger.DebugFormat("Channel disconnected");
                if (connectionEventHandler != null)
                {
                    connectionEventHandler(this, null);
                }
            }
            finally
            {
                abortCallback();
            }      
        }

        /// <summary>
        /// The three client stream opcodes return true, and every other opcode returns false.
        /// </summary>
        public bool MethodPerformsReceiveNextManually(MessageOpcode opcode)
        {
            switch (opcode)
            {
                case MessageOpcode.ClientOpenStream:
                    return true;
                case MessageOpcode.ClientXmitStreamBlock:
                    return true;
                case MessageOpcode.ClientXmitComplete:
                    return true;
                default:
                    return false;
            }
        }

        public void OnActivate(long requestId, ServerError status)
        {
            this.agent.OnActivate(requestId, status);
        }

        public void OnWebAccessActivationInfo(long requestId, ServerError status,
            WebAccessActivationInfo webAccessActivationInfo)
        {
            this.agent.OnWebAccessActivationInfo(requestId, status, webAccessActivationInfo);
        }

        public void OnManifestUidAvailable(long requestId, ServerError status, Signature uid)
        {
            this.agent.OnManifestUidAvailable(requestId, status, uid);
        }

        public void OnBeginOperationComplete(long requestId, ServerError status)
        {
            this.agent.OnBeginOperationComplete(requestId, status);
        }

        public void OnGatewayRegistrationComplete(ServerError status, string logOnMessage)
        {
        }

        public void GetProbMeasuresFromClient()
        {
            agent.GetProbMeasuresFromClient();
        }

        /// <summary>
        /// Each read returns a new DummyLinkRateLimiter instance.
        /// </summary>
        public ILinkRateLimiter RateLimiter
        {
            get
            {
                return new DummyLinkRateLimiter();
            }
        }

        /// <summary>
        /// Probing is not available through this wrapper, and calling it always throws.
        /// </summary>
        public void Probe(ProbeOptions options, OnProbeComplete callback)
        {
            throw new InvalidOperationException();
        }

        public void ReloadConfig(IConfigEnvironmentProvider configProvider) 
        {
            throw new NotSupportedException();
        }
    }
}
