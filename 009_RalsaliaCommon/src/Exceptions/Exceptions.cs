using System;

namespace Ralsalia.Common.Exceptions
{
    /// <summary>
    /// This exception is thrown when account validation reports a failure.
    /// </summary>
    public class InvalidAccountException : Exception
    {
        /// <summary>
        /// The validation failure is kept as the inner exception; the message is fixed.
        /// </summary>
        public InvalidAccountException(Exception e) : base("The validation of account failed", e) { }
    }
    /// <summary>
    /// This exception is thrown when a gateway call requires the account to be authenticated, and current configuration forbids authentication
    /// </summary>
    public class GatewayAuthenticationRequiredException : Exception
    {
        /// <summary>
        /// The fixed message tells the user to authenticate; the cause is kept as the inner
        /// exception.
        /// </summary>
        public GatewayAuthenticationRequiredException(Exception e) : base("Please authenticate your account", e) { }
    }
}
