using System.Net;
using System.Net.Sockets;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Randomness;
using Ralsalia.Net.Throttling;
using Ralsalia.Net.Transport;

namespace Ralsalia.Agent
{
    /// <summary>
    /// Client side of a transport connection, the counterpart of the server's Listener: it connects
    /// the control and data sockets to the end point, passes a gateway's authentication when an
    /// authenticator is given, negotiates the protocol version on each socket and builds the
    /// channel; a gateway that refuses the client asks for gateway authentication. A connection
    /// with a single socket sends no pairing token, and the listener uses that socket alone. The
    /// channel goes to the agent handler when the versions match, and to the upgrade handler when
    /// the server wants another version; any other outcome fails the connection through the agent
    /// handler.
    /// </summary>
    public class Connector
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(Connector));

        private readonly ISocket dataSocket;
        private readonly ISocket controlSocket;
        private readonly IPEndPoint endPoint;
        private readonly IGatewayAuthenticationClientHandler authenticator;
        private readonly IProtocolNegotiator protocolNegotiator;
        private readonly IProtocolFactory protocolFactory;
        private readonly IChannelEventHandler agentHandler;
        private readonly IChannelEventHandler upgradeHandler;
        private readonly ILinkRateLimiter rateLimiter;
        private readonly IRandomGenerator randomGenerator;
        private readonly object padlock = new object();
        private int pendingSockets;
        private ServerError negotiationResult;
        private SocketError socketResult;

        public Connector(RawConnections connections, IGatewayAuthenticationClientHandler authenticator,
            IProtocolNegotiator protocolNegotiator, IProtocolFactory protocolFactory, IChannelEventHandler agentHandler,
            IChannelEventHandler upgradeHandler, ILinkRateLimiter rateLimiter, IRandomGenerator randomGenerator)
            : this(connections.DataSocket, connections.ControlSocket, connections.EndPoint, authenticator, protocolNegotiator,
                protocolFactory, agentHandler, upgradeHandler, rateLimiter, randomGenerator)
        {
        }

        public Connector(ISocket dataSocket, ISocket controlSocket, IPEndPoint endPoint,
            IGatewayAuthenticationClientHandler authenticator, IProtocolNegotiator protocolNegotiator,
            IProtocolFactory protocolFactory, IChannelEventHandler agentHandler, IChannelEventHandler upgradeHandler,
            ILinkRateLimiter rateLimiter, IRandomGenerator randomGenerator)
        {
            this.dataSocket = dataSocket;
            this.controlSocket = controlSocket;
            this.endPoint = endPoint;
            this.authenticator = authenticator;
            this.protocolNegotiator = protocolNegotiator;
            this.protocolFactory = protocolFactory;
            this.agentHandler = agentHandler;
            this.upgradeHandler = upgradeHandler;
            this.rateLimiter = rateLimiter;
            this.randomGenerator = randomGenerator;
            ServerNegotiationResult = ServerError.ConnectFailure;
        }

        /// <summary>
        /// The outcome of the connection: Success, the server's version verdict, or the error that
        /// stopped it. It is set before either handler hears of the channel.
        /// </summary>
        public ServerError ServerNegotiationResult { get; private set; }

        public bool IsConnected { get; private set; }

        public void Connect()
        {
            negotiationResult = ServerError.Success;
            socketResult = SocketError.Success;
            IsConnected = false;
            if (dataSocket != null && controlSocket != null)
            {
                pendingSockets = 2;
                long token = ((long)randomGenerator.NextInt() << 32) | (uint)randomGenerator.NextInt();
                Connect(controlSocket, new ConnectionToken(token, ConnectionToken.SocketType.Control));
                Connect(dataSocket, new ConnectionToken(token, ConnectionToken.SocketType.Data));
            }
            else
            {
                pendingSockets = 1;
                Connect(dataSocket ?? controlSocket, ConnectionToken.BadVersionToken);
            }
        }

        private void Connect(ISocket socket, ConnectionToken token)
        {
            logger.VerboseFormat("Connecting socket {0} to {1}", token, endPoint);
            socket.ConnectAsync(endPoint, (connected, status) =>
            {
                if (status != SocketError.Success)
                {
                    OnSocketDone(status, ServerError.ConnectFailure);
                }
                else if (authenticator != null)
                {
                    authenticator.AuthenticateClient(connected, (authenticated, state, result) =>
                    {
                        if (state != SocketError.Success)
                        {
                            OnSocketDone(state, ServerError.GatewayNetworkError);
                            return;
                        }
                        if (result != null && !result.IsSuccess)
                        {
                            logger.DebugFormat("Gateway at {0} refused the client: {1}", endPoint, result);
                            OnSocketDone(SocketError.Success, new GatewayAuthRequiredError(result.Message));
                            return;
                        }
                        Negotiate(authenticated, token);
                    });
                }
                else
                {
                    Negotiate(connected, token);
                }
            });
        }

        private void Negotiate(ISocket socket, ConnectionToken token)
        {
            protocolNegotiator.InitiateProtocolNegotiation(socket,
                (negotiated, status, connectionToken) => OnSocketDone(SocketError.Success, status), token);
        }

        /// <summary>
        /// The first failure of either socket decides the result; the channel is built once both
        /// sockets are done.
        /// </summary>
        private void OnSocketDone(SocketError socketStatus, ServerError status)
        {
            lock (padlock)
            {
                if (negotiationResult.IsSuccess && !status.IsSuccess)
                {
                    negotiationResult = status;
                    socketResult = socketStatus;
                }
                if (--pendingSockets > 0)
                {
                    return;
                }
            }
            CompleteConnect();
        }

        private void CompleteConnect()
        {
            ServerNegotiationResult = negotiationResult;
            IChannelEventHandler handler = null;
            if (negotiationResult.IsSuccess)
            {
                handler = agentHandler;
            }
            else if (IsVersionMismatch(negotiationResult))
            {
                handler = upgradeHandler;
            }

            if (handler == null)
            {
                logger.DebugFormat("Connection to {0} failed: {1}", endPoint, negotiationResult);
                agentHandler.OnChannelCreationFailed(socketResult == SocketError.Success ? SocketError.ConnectionRefused : socketResult);
                return;
            }

            var channel = new Channel(controlSocket, dataSocket, rateLimiter, protocolFactory, new ServerThrottledControlSocketWrapper())
            {
                EventHandler = handler
            };
            IsConnected = true;
            handler.OnChannelCreated(channel);
        }

        private static bool IsVersionMismatch(ServerError status)
        {
            return status == ServerError.SoftwareVersionNeedUpgrade || status == ServerError.SoftwareVersionRejected ||
                   status == ServerError.SoftwareVersionIsTooOld;
        }
    }
}
