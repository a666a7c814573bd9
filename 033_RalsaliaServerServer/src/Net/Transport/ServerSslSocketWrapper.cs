namespace Ralsalia.Server.Server.Net.Transport
{
    using System;
    using System.IO;
    using System.Net.Security;
    using System.Net.Sockets;

    using Ralsalia.Common;
    using Ralsalia.Common.Events;
    using Ralsalia.Common.Exceptions;

    using Ralsalia.Net.Transport;

    using Ralsalia.Server.Common.Logging;
    using Ralsalia.Server.Common.Ssl;

    /// <summary>
    /// Server ssl socket wrapper to support TLS 1.2
    /// </summary>
    public class ServerSslSocketWrapper : SslSocketWrapper
    {
        /// <summary>
        /// Event logger for logging
        /// </summary>
        private readonly IEventLogger eventLogger;

        /// <summary>
        /// Initializes a new instance of the ServerSslSocketWrapper class.
        /// </summary>
        /// <param name="eventLogger">
        /// The event logger.
        /// </param>
        public ServerSslSocketWrapper(IEventLogger eventLogger)
            : base(new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp), "localhost", true)
        {
            // The public constructor creates its own IPv4 TCP socket and passes true to the base.
            // Wrappers for accepted connections come from the private constructor, which passes
            // false.
            this.eventLogger = eventLogger;
        }

        /// <summary>
        /// Initializes a new instance of the ServerSslSocketWrapper class.
        /// </summary>
        /// <param name="eventLogger">
        /// The event logger.
        /// </param>
        /// <param name="socket">socket to wrap</param>
        /// <param name="hostName">name of the destination host (needed for selecting certificate)</param>
        private ServerSslSocketWrapper(IEventLogger eventLogger, Socket socket, string hostName) : base(socket, hostName, false)
        {
            this.eventLogger = eventLogger;
        }

        /// <inheritdoc />
        public override ISocket InitNewSocket(IRawSocket rawSocket)
        {
            Socket sock = rawSocket.Socket;
            try
            {
                // Each accepted raw socket gets its own wrapper that shares this instance's event
                // logger.
                ServerSslSocketWrapper sock2 = new ServerSslSocketWrapper(this.eventLogger, sock, "localhost");
                // ownsSocket is false, so disposing the stream leaves the socket open. Every
                // failure path therefore closes the socket explicitly below.
                NetworkStream netStream = new NetworkStream(sock, false);
                // leaveInnerStreamOpen is false, so disposing the SslStream also disposes
                // netStream.
                SslStream sslStream = new SslStream(netStream, false);
                // The handshake completes synchronously here, before the socket is handed out; the
                // calling thread blocks until it succeeds or throws.
                this.AuthenticateSslStream(sslStream, sock);
                // The remote endpoint string is passed to the adapter along with the authenticated
                // stream.
                sock2.InitNetworkStream(new ConcurrentAsyncStreamAdapter(sslStream, sock.RemoteEndPoint.ToString()));

                return sock2;
            }
            catch (MissingSslPrivateKeyException exp)
            {
                // A missing private key is logged as fatal but not rethrown; the connection is
                // closed and null is returned.
                logger.Fatal("Exception caught on socket initialization: {0}", exp);
            }
            catch (UnexpectedSslFormatException exp)
            {
                logger.WarnFormat("Exception caught on socket initialization: {0}", exp.Message);
                logger.Trace("Exception details: ", exp);
            }
            catch (Exception exp)
            {
                // Fatal exceptions leave without closing the socket or returning null.
                if (ExceptionUtils.IsExceptionFatal(exp))
                {
                    throw;
                }

                logger.WarnFormat("Exception caught on socket initialization: {0}", exp);
            }

            // Every non-fatal failure ends here: the socket is closed and null is returned, so
            // callers must handle a null result.
            sock.Close();
            return null;
        }

        /// <summary>
        /// Authenticate an SslStream with server cert.
        /// </summary>
        /// <param name="sslStream">Stream to be authenticated</param>
        /// <param name="acceptedSocket">The accepted socket. for logging purposes only!</param>
        private void AuthenticateSslStream(SslStream sslStream, Socket acceptedSocket)
        {
            var cert = SslUtils.GetCertificate();
            try
            {
                // No client certificate is required, TLS 1.0 and TLS 1.2 are the allowed
                // protocols, and certificate revocation is checked.
                sslStream.AuthenticateAsServer(cert, false, System.Security.Authentication.SslProtocols.Tls | System.Security.Authentication.SslProtocols.Tls12, true);
            }
            catch (NotSupportedException exception)
            {
                if (ExceptionUtils.IsMissingSslPrivateKeyException(exception))
                {
                    // The critical event is reported here, before wrapping, because InitNewSocket
                    // only logs the wrapped exception.
                    this.eventLogger.ReportAndLogEvent(EventSeverity.Critical, ServerEventMajorCode.SSL_MISSING_PRIVATE_KEY, ServerEventMinorCode.CERTIFICATE_DETAILS, exception);
                    throw new MissingSslPrivateKeyException(exception);
                }

                throw;
            }
            catch (IOException exception)
            {
                if (ExceptionUtils.IsUnexpectedSslFormatException(exception))
                {
                    var newException = new UnexpectedSslFormatException(exception);
                    // The socket description is attached in Data so that the caller's logging can
                    // identify the failing connection.
                    newException.Data["acceptedSocket"] = acceptedSocket.ToString();
                    throw newException;
                }

                throw;
            }

            // Connection details are logged only after a successful handshake, at verbose level.
            DisplaySecurityLevel(sslStream);
            DisplaySecurityServices(sslStream);
        }

        /// <summary>
        /// Display security level for a given stream.
        /// </summary>
        /// <param name="stream">security stream</param>
        private static void DisplaySecurityLevel(SslStream stream)
        {
            logger.VerboseFormat("Cipher: {0} strength {1}", stream.CipherAlgorithm, stream.CipherStrength);
            logger.VerboseFormat("Hash: {0} strength {1}", stream.HashAlgorithm, stream.HashStrength);
            logger.VerboseFormat("Key exchange: {0} strength {1}", stream.KeyExchangeAlgorithm, stream.KeyExchangeStrength);
            logger.VerboseFormat("Protocol: {0}", stream.SslProtocol);
        }

        /// <summary>
        /// Display security services for a given stream.
        /// </summary>
        /// <param name="stream">security stream</param>
        private static void DisplaySecurityServices(SslStream stream)
        {
            logger.VerboseFormat("Is authenticated: {0} as server? {1}", stream.IsAuthenticated, stream.IsServer);
            logger.VerboseFormat("IsSigned: {0}, IsEncrypted: {1}", stream.IsSigned, stream.IsEncrypted);
        }
    }
}
