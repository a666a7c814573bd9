using System;
using System.Net.Sockets;

namespace Ralsalia.Net.Transport
{
    /// <summary>
    /// Delegate for callbacks called when using the gateway authentication protocol interface.
    /// </summary>
    /// <param name="socket">The socket that's authenticating</param>
    /// <param name="state">The status of the authentication process</param>
    /// <param name="result">The result parsed from the server's response</param>
    public delegate void OnGatewayAuthenticationResult(ISocket socket,
        SocketError state, GatewayAuthenticationResult result);

    /// <summary>
    /// Represents a class to parser the authentication protocol messages between a gateway
    /// and some client.
    /// </summary>
    public interface IGatewayAuthenticationProtocolParser
    {
        /// <summary>
        /// This method is used to inject data to the parser at the beginning of every byte stream.
        /// The data will be prepended to the data enqueued to be sent to the server during the authentication process.
        /// After this call, only one buffer (the one returned here) can be prepended to when authenticating the client.
        /// </summary>
        /// <param name="type">The type to include in the message.</param>
        /// <param name="data">The byte array that contains the data to authenticate the user with.</param>
        /// <returns>An array of bytes containing the message</returns>
        byte[] EncodeAuthenticateMessage(ClientStartMessageType type,
            byte[] data);

        /// <summary>
        /// Parses the result of the authenication process from the given buffer. If the process is successful
        /// the loabdData is set with the buffer to use for subsequent messages.
        /// </summary>
        /// <param name="buffer">The buffer received from the server that contains the authentication result</param>
        /// <param name="length">The length of buffer that was read from the socket</param>
        /// <param name="start">The starting offset of the message in the buffer</param>
        /// <returns>The result of the authentication process.</returns>
        GatewayAuthenticationResult ParseGatewayAuthenticationResult(byte[] buffer, int length, int start);

        /// <summary>
        /// Gets the required length to read from the gateway to complete the authentication process. If the length
        /// returned is larger than the length of the buffer, try to get the minimal bytes that are possible to read from
        /// the socket. This method is also used to determine if the client is communicating with an authentication protocol
        /// gateway or not. If the connection does not use an authentication gateway, the parser should return a value
        /// that is smaller than or equal to (1 + length)
        /// </summary>
        /// <param name="buffer">The buffer received from the server</param>
        /// <param name="length">The length of the buffer used</param>
        /// <param name="start">The offset in the buffer to start reading from</param>
        /// <returns>The required length in bytes to read from the socket to determine the authentication status</returns>
        int ParserMessageLength(byte[] buffer, int length, int start);
    }
}
