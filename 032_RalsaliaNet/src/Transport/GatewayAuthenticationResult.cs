namespace Ralsalia.Net.Transport
{
    /// <summary>
    /// What a gateway answered to an authentication request: the status, the logon message it
    /// sent with a failure, and, on success, the data it returned (the token for later
    /// connections).
    /// </summary>
    public class GatewayAuthenticationResult
    {
        private GatewayAuthenticationResult(GatewayAuthenticationStatus status, string message, byte[] additionalData)
        {
            Status = status;
            Message = message;
            AdditionalData = additionalData;
        }

        public GatewayAuthenticationStatus Status { get; private set; }

        public string Message { get; private set; }

        public byte[] AdditionalData { get; private set; }

        public bool IsSuccess
        {
            get { return Status == GatewayAuthenticationStatus.AuthenticationOK; }
        }

        public static GatewayAuthenticationResult AuthenticationOK(byte[] additionalData)
        {
            return new GatewayAuthenticationResult(GatewayAuthenticationStatus.AuthenticationOK, null, additionalData);
        }

        public static GatewayAuthenticationResult AuthenticationFailedWrongAccount(string message)
        {
            return new GatewayAuthenticationResult(GatewayAuthenticationStatus.AuthenticationFailedWrongAccount, message, null);
        }

        public static GatewayAuthenticationResult AuthenticationFailedWrongToken(string message)
        {
            return new GatewayAuthenticationResult(GatewayAuthenticationStatus.AuthenticationFailedWrongToken, message, null);
        }

        public static GatewayAuthenticationResult AuthenticationFailedTokenExpired(string message)
        {
            return new GatewayAuthenticationResult(GatewayAuthenticationStatus.AuthenticationFailedTokenExpired, message, null);
        }

        public static GatewayAuthenticationResult AuthenticationFailedLDAPErr(string message)
        {
            return new GatewayAuthenticationResult(GatewayAuthenticationStatus.AuthenticationFailedLDAPErr, message, null);
        }

        public static GatewayAuthenticationResult AuthenticationFailedUnknownError()
        {
            return new GatewayAuthenticationResult(GatewayAuthenticationStatus.AuthenticationFailedUnknownError, null, null);
        }

        public override string ToString()
        {
            return Message == null ? Status.ToString() : string.Format("{0}: {1}", Status, Message);
        }
    }
}
