using System;
using System.Net;
using System.Net.Sockets;
using Ralsalia.Net.Transport;

namespace Ralsalia.Agent.Net.Transport
{
    /// <summary>
    /// The agent's TLS socket to the server: it connects to the server's end point and
    /// authenticates the server by its host name. It never listens, so it accepts no sockets.
    /// </summary>
    public class AgentSslSocketWrapper : SslSocketWrapper
    {
        public AgentSslSocketWrapper(IPEndPoint remoteEndPoint, string host)
            : base(new Socket(remoteEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp), host, false)
        {
        }

        public override ISocket InitNewSocket(IRawSocket rawSocket)
        {
            throw new NotSupportedException("The agent's TLS socket accepts no connections");
        }
    }
}
