using System;

namespace Ralsalia.Common
{
    /// <summary>
    /// The GatewayAuthenticationRequired result with the gateway's message for the user.
    /// </summary>
    [Serializable]
    public class GatewayAuthRequiredError : ServerError
    {
        public GatewayAuthRequiredError(string authMessage)
            : base(Code.GatewayAuthenticationRequired)
        {
            this.authMessage = authMessage;
        }

        public readonly string authMessage;
    }
}
