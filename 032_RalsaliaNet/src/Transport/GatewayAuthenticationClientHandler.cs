using System;
using System.Net.Sockets;
using System.Text;
using Ralsalia.Common.Logger;

namespace Ralsalia.Net.Transport
{
    /// <summary>
    /// Logs a client on to an authentication gateway before the protocol starts: it sends the
    /// stored token, or the client id and account when it has none, reads the gateway's answer
    /// and keeps the token a successful logon returns. A refused token is forgotten, so the next
    /// logon uses the account.
    /// </summary>
    public class GatewayAuthenticationClientHandler : IGatewayAuthenticationClientHandler
    {
        private const int HeaderSize = 4;

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(GatewayAuthenticationClientHandler));

        private readonly IAuthenTokenStore tokenStore;

        public GatewayAuthenticationClientHandler(IAuthenTokenStore tokenStore, IGatewayAuthenticationProtocolParser parser)
        {
            this.tokenStore = tokenStore;
            Parser = parser;
        }

        public IGatewayAuthenticationProtocolParser Parser { get; set; }

        public static IGatewayAuthenticationClientHandler createGatewayAuthenticator(IAuthenTokenStore tokenStore)
        {
            return new GatewayAuthenticationClientHandler(tokenStore, new GatewayAuthenticationProtocolParser());
        }

        public void AuthenticateClient(ISocket socket, OnGatewayAuthenticationResult onGatewayAuthenticated)
        {
            IGatewayAuthenticationProtocolParser parser = Parser;
            if (parser == null)
            {
                onGatewayAuthenticated(socket, SocketError.Success, null);
                return;
            }

            byte[] token = tokenStore.Token;
            byte[] request = token != null
                ? parser.EncodeAuthenticateMessage(ClientStartMessageType.MessageWithToken, Join(Encode(tokenStore.ClientId), token))
                : parser.EncodeAuthenticateMessage(ClientStartMessageType.MessageWithAccount,
                    Join(Join(Encode(tokenStore.ClientId), Encode(tokenStore.UserName)), Encode(tokenStore.Password)));

            socket.SendAsync(request, null, (s, status, cookie, size) =>
            {
                if (status != SocketError.Success)
                {
                    onGatewayAuthenticated(socket, status, null);
                    return;
                }
                ReadAnswer(socket, parser, onGatewayAuthenticated);
            });
        }

        private void ReadAnswer(ISocket socket, IGatewayAuthenticationProtocolParser parser, OnGatewayAuthenticationResult onGatewayAuthenticated)
        {
            var header = new byte[HeaderSize];
            socket.ReceiveAsync(header, null, (s, status, cookie, size) =>
            {
                if (status != SocketError.Success)
                {
                    onGatewayAuthenticated(socket, status, null);
                    return;
                }

                var body = new byte[parser.ParserMessageLength(header, header.Length, 0)];
                socket.ReceiveAsync(body, null, (s2, bodyStatus, cookie2, bodySize) =>
                {
                    if (bodyStatus != SocketError.Success)
                    {
                        onGatewayAuthenticated(socket, bodyStatus, null);
                        return;
                    }

                    GatewayAuthenticationResult result = parser.ParseGatewayAuthenticationResult(body, body.Length, 0);
                    KeepToken(result);
                    onGatewayAuthenticated(socket, SocketError.Success, result);
                });
            });
        }

        private void KeepToken(GatewayAuthenticationResult result)
        {
            logger.DebugFormat("Gateway authentication result: {0}", result);
            if (result.IsSuccess && result.AdditionalData != null)
            {
                tokenStore.Token = result.AdditionalData;
            }
            else if (result.Status == GatewayAuthenticationStatus.AuthenticationFailedTokenExpired ||
                     result.Status == GatewayAuthenticationStatus.AuthenticationFailedWrongToken)
            {
                tokenStore.Token = null;
            }
        }

        private static byte[] Encode(string value)
        {
            return Encoding.UTF8.GetBytes(value ?? string.Empty);
        }

        /// <summary>
        /// Fields are separated by a zero byte.
        /// </summary>
        private static byte[] Join(byte[] first, byte[] second)
        {
            var joined = new byte[first.Length + 1 + second.Length];
            Array.Copy(first, joined, first.Length);
            Array.Copy(second, 0, joined, first.Length + 1, second.Length);
            return joined;
        }
    }
}
