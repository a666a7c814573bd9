using System;
using System.Net;
using System.Net.Sockets;

namespace Ralsalia.Net.Transport
{
    /// <summary>
    /// Plain TCP socket: the listening socket of a server, a socket accepted by it, or a client
    /// socket that connects to a remote end point. Traffic goes through a NetworkStream.
    /// </summary>
    public class TcpSocketWrapper : GenericSocketWrapper
    {
        /// <summary>
        /// A listening socket, to be bound with BindAndListen.
        /// </summary>
        public TcpSocketWrapper()
            : base(new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp), Localhost, true)
        {
        }

        /// <summary>
        /// A client socket for the given remote end point; host names the server.
        /// </summary>
        public TcpSocketWrapper(IPEndPoint remoteEndPoint, string host)
            : base(new System.Net.Sockets.Socket(remoteEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp), host, false)
        {
        }

        private TcpSocketWrapper(System.Net.Sockets.Socket acceptedSocket)
            : base(acceptedSocket, Localhost, false)
        {
            InitNetworkStream(new AsyncStreamAdapter(new NetworkStream(acceptedSocket, false), acceptedSocket.RemoteEndPoint.ToString()));
        }

        public override ISocket InitNewSocket(IRawSocket rawSocket)
        {
            return new TcpSocketWrapper(rawSocket.Socket);
        }

        protected override CallbackHandler CreateConnectHandler(SocketCallback callback)
        {
            return new ConnectHandler(callback, this);
        }

        private sealed class ConnectHandler : CallbackHandler
        {
            public ConnectHandler(SocketCallback callback, GenericSocketWrapper socket)
                : base(callback, socket)
            {
            }

            protected override void CallEnd(IAsyncResult result)
            {
                System.Net.Sockets.Socket raw = Socket.Socket;
                raw.EndConnect(result);
                Socket.InitNetworkStream(new AsyncStreamAdapter(new NetworkStream(raw, false), raw.RemoteEndPoint.ToString()));
            }
        }
    }
}
