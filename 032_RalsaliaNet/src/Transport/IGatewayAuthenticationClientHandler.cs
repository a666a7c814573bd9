namespace Ralsalia.Net.Transport
{
    /// <summary>
    /// A null Parser skips gateway authentication entirely, and the connection proceeds as normal.
    /// </summary>
    public interface IGatewayAuthenticationClientHandler
    {
        /// <summary>
        /// Gets or sets the parser for the interface. If the parser is null prior to the authentication process,
        /// the authentication is not performed, and the connection is accepted normally.
        /// </summary>
        IGatewayAuthenticationProtocolParser Parser { get; set; }

        /// <summary>
        /// Authenticates the client asynchrounsly using the specified parser, and calls the callback
        /// once the authentication is completed with the result.
        /// </summary>
        /// <param name="socket">The socket to authenticate the client on.</param>
        /// <param name="onGatewayAuthenticated">Callback that's called after the authentication is done.</param>
        void AuthenticateClient(ISocket socket, OnGatewayAuthenticationResult onGatewayAuthenticated);
    }
}
