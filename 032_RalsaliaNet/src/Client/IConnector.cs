using System;
using Ralsalia.Common;
using System.Net.Sockets;
using System.Net;
using Ralsalia.Net.Client.Upgrade;


namespace Ralsalia.Net.Client
{
    /// <summary>
    /// isExternal tells the handler which kind of connection produced this channel.
    /// </summary>
    public delegate void OnAgentConnection(IRemoteServerChannel remoteServer, EndPoint localEndPoint, bool isExternal);

    public delegate void OnUpgradeAgentConnection(IUpgradeServerChannel remoteServer, ServerError status, bool isExternal);

    /// <summary>
    /// Manages the connection process during a machine's lifetime.
    /// Should manage reconnecting charges.
    /// </summary>
    public interface IConnector
    {
        void Connect(IRemoteAgent agent, IUpgradeAgent upgradeAgent, OnAgentConnection onAgentConnection, OnUpgradeAgentConnection onUpgradeAgentConnection, EventHandler onDisconnect);
    }
}
