namespace Ralsalia.Net.Transport
{
    /// <summary>
    /// Represents the response from a server when authenticating a client connection over the authentication protocol.
    /// If an authentication service is running on the gateway servers, this is the authentication protocol that
    /// is used to communicate authentication results.
    /// The current implemetation does not support additional bytes when the connection is accepted.
    /// </summary>
    public enum GatewayAuthenticationStatus
    {
        /// <summary>
        /// Zero means success. The other values are failure reasons whose order is fixed, because
        /// they are carried in the gateway protocol.
        /// </summary>
        AuthenticationOK = 0,
        AuthenticationFailedWrongAccount,
        AuthenticationFailedWrongToken,
        AuthenticationFailedTokenExpired,
        AuthenticationFailedLDAPErr,
        AuthenticationFailedUnknownError,
    }
}
