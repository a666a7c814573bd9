/*
 * Connects the RPC transport to the local server. For each new channel the factories build a
 * connector and a proxy, wrap them in an RpcChannelEventHandler and give the connector the proxy
 * as its callback. ServerTransportConnector sends receive-next, stat context and disconnect
 * requests to the proxy's transport channel, and runs the abort callback even when closing or
 * disconnecting throws. ThrottleRequestHandle carries the result of one throttle request; only
 * IsDone can change after construction.
 */
using System;
using System.Net.Sockets;

using Ralsalia.Common.Logger;
using Ralsalia.Common.Stat;
using Ralsalia.Net.Client;
using Ralsalia.Net.Client.Upgrade;
using Ralsalia.Net.Transport;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Server.Common.Server;
using Ralsalia.Common.Exceptions;

namespace Ralsalia.Server.Server
{
    public class ServerTransportConnector : AbstractServerConnector
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ServerTransportConnector));

        private readonly ILocalServer server;
        /// <summary>
        /// Null until SetCallback runs, so ReceiveNextCall, SetStatContext and DisconnectClient
        /// need SetCallback first; the agent factory calls it before returning the handler.
        /// </summary>
        private AgentTransportProxy clientProxy;

        public ServerTransportConnector(ILocalServer server)
        {
            this.server = server;
        }

        public override String ToString()
        {
            return DeviceId + " [" + Callback + "]";
        }

        protected override ILocalServer ConnectedServer
        {
            get
            {
                return server;
            }
        }

        /// <summary>
        /// Closes the channel first and passes the base disconnect to Close as its completion
        /// callback. If Close throws, SafeClose invokes that callback directly, so the base
        /// disconnect still runs.
        /// </summary>
        public override void DisconnectClient(TerminationSource terminationSource, AbortCompletedCallback abortCallback)
        {
            SafeClose(() => BaseDisconnectClient(terminationSource, abortCallback));
        }

        void BaseDisconnectClient(TerminationSource terminationSource, AbortCompletedCallback abortCallback)
        {
            try
            {
                // If the base disconnect throws, the caller's abort callback is still invoked.
                base.DisconnectClient(terminationSource, abortCallback);
            }
            catch (Exception e)
            {
                // Fatal exceptions propagate; all others are logged and turned into a completed
                // abort.
                ExceptionUtils.ReThrowExceptionIfFatal(e);
                logger.Error("BaseDisconnectClient failed", e);
                abortCallback.Invoke();
            }
        }

        public override void OnConnect()
        {
        }

        public override void OnConnectFailure(SocketError status)
        {
        }

        public override void ReceiveNextCall()
        {
            clientProxy.TransportChannel.ReceiveNextMessage();
        }

        /// <summary>
        /// For these stream and block opcodes, returning true means the handler requests the next
        /// message itself.
        /// </summary>
        public override bool MethodPerformsReceiveNextManually(MessageOpcode opcode)
        {
            switch (opcode)
            {
                case MessageOpcode.ServerOpenStream:
                case MessageOpcode.ServerXmitStreamBlock:
                case MessageOpcode.ServerXmitBlock:
                    return true;
                default:
                    return false;
            }
        }

        protected override void SetStatContext(long context)
        {
            clientProxy.TransportChannel.SetStatContext(context);
        }

        /// <summary>
        /// The same proxy is kept both as the base Callback and as the typed field used for channel
        /// access.
        /// </summary>
        public void SetCallback(AgentTransportProxy proxy)
        {
            this.Callback = proxy;
            clientProxy = proxy;
        }

        private void SafeClose(AbortCompletedCallback abortCallback)
        {
            try
            {
                clientProxy.TransportChannel.Close(abortCallback);
            }
            catch (Exception e)
            {
                ExceptionUtils.ReThrowExceptionIfFatal(e);
                logger.Error("SafeClose failed", e);
                abortCallback.Invoke();
            }
        }
    }

    public class TransportAgentHandlerFactory : IChannelEventHandlerFactory
    {
        private readonly ILocalServer server;

        public TransportAgentHandlerFactory(ILocalServer server)
        {
            this.server = server;
        }

        /// <summary>
        /// Each call creates a new connector and proxy, so no state is shared between channels; the
        /// callback is wired after the handler wraps both.
        /// </summary>
        public IChannelEventHandler GetHandler()
        {
            ServerTransportConnector connector = new ServerTransportConnector(server);
            AgentTransportProxy proxy = new AgentTransportProxy();
            RpcChannelEventHandler<IRemoteServer, ServerTransportConnector, IRemoteAgent, AgentTransportProxy> handler
                = new RpcChannelEventHandler<IRemoteServer, ServerTransportConnector, IRemoteAgent, AgentTransportProxy>(connector, proxy);
            connector.SetCallback(proxy);
            return handler;
        }
    }

    public class TransportUpgradeHandlerFactory : IChannelEventHandlerFactory
    {
        private readonly ILocalServer server;

        public TransportUpgradeHandlerFactory(ILocalServer server)
        {
            this.server = server;
        }

        /// <summary>
        /// Builds the same arrangement for upgrade channels, using the upgrade connector and proxy
        /// types.
        /// </summary>
        public IChannelEventHandler GetHandler()
        {
            UpgradeServerTransportConnector connector = new UpgradeServerTransportConnector(server);
            UpgradeAgentTransportProxy proxy = new UpgradeAgentTransportProxy();
            RpcChannelEventHandler<IUpgradeServer, UpgradeServerTransportConnector, IUpgradeAgent, UpgradeAgentTransportProxy> handler
                = new RpcChannelEventHandler<IUpgradeServer, UpgradeServerTransportConnector, IUpgradeAgent, UpgradeAgentTransportProxy>(connector, proxy);
            connector.SetUpgradeCallback(proxy);
            return handler;
        }
    }
    public class ThrottleRequestHandle
    {
        private readonly int allocated;
        private readonly bool isRejected;
        private readonly long currentCredits;
        private readonly long maxCredits;

        public ThrottleRequestHandle(int allocated, bool isRejected, long currentCredits, long maxCredits)
        {
            this.allocated = allocated;
            this.isRejected = isRejected;
            this.currentCredits = currentCredits;
            this.maxCredits = maxCredits;
        }

        public int Allocated
        {
            get
            {
                return allocated;
            }
        }

        public bool IsRejected
        {
            get
            {
                return isRejected;
            }
        }

        /// <summary>
        /// The only member that can change after construction; the others are fixed by the
        /// constructor.
        /// </summary>
        public bool IsDone { get; set; }

        public long CurrentCredits
        {
            get { return currentCredits; }
        }

        public long MaxCredits
        {
            get { return maxCredits; }
        }
    }
}
