namespace Ralsalia.Server.Common.Gateway
{
    /// <summary>
    /// The outcome of a request to a gateway, handed to the proxy's callbacks.
    /// </summary>
    public class GatewayRestError
    {
        public GatewayRestError(GatewayRestErrorCode code)
        {
            Code = code;
        }

        public GatewayRestErrorCode Code { get; private set; }
    }
}
