using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;

namespace Ralsalia.Net.Transport
{
    /// <summary>
    /// A socket whose traffic goes through TLS. A connecting client authenticates the server by its
    /// host name here; the server side wraps accepted sockets in InitNewSocket of a subclass.
    /// </summary>
    public abstract class SslSocketWrapper : GenericSocketWrapper
    {
        protected static readonly ILogger logger = LogFactory.GetLogger(typeof(SslSocketWrapper));

        protected SslSocketWrapper(System.Net.Sockets.Socket socket, string host, bool isServerSocket)
            : base(socket, host, isServerSocket)
        {
        }

        protected override CallbackHandler CreateConnectHandler(SocketCallback callback)
        {
            return new SslConnectHandler(callback, this);
        }

        /// <summary>
        /// Authenticates the server over the connected socket and makes the TLS stream the
        /// socket's stream.
        /// </summary>
        protected virtual void AuthenticateAsClient(System.Net.Sockets.Socket connected)
        {
            var sslStream = new SslStream(new NetworkStream(connected, false), false);
            try
            {
                sslStream.AuthenticateAsClient(Hostname, null, SslProtocols.Tls | SslProtocols.Tls12, true);
            }
            catch (AuthenticationException e)
            {
                throw new InvalidRemoteCertificateException(e);
            }
            catch (IOException e)
            {
                if (e.Message.Contains(RemotePartyClosedSslStreamException.ExceptionStr))
                {
                    throw new RemotePartyClosedSslStreamException(e);
                }
                throw;
            }
            logger.VerboseFormat("TLS connection to {0} uses {1}", Hostname, sslStream.SslProtocol);
            InitNetworkStream(new ConcurrentAsyncStreamAdapter(sslStream, connected.RemoteEndPoint.ToString()));
        }

        private sealed class SslConnectHandler : CallbackHandler
        {
            public SslConnectHandler(SocketCallback callback, GenericSocketWrapper socket)
                : base(callback, socket)
            {
            }

            protected override void CallEnd(IAsyncResult result)
            {
                var ssl = (SslSocketWrapper)Socket;
                ssl.Socket.EndConnect(result);
                ssl.AuthenticateAsClient(ssl.Socket);
            }
        }
    }
}
