namespace Ralsalia.Server.Common.Gateway
{
    /// <summary>
    /// The REST protocol between the server and its gateways.
    /// </summary>
    public static class GatewayRestProtocol
    {
        /// <summary>
        /// The requests a gateway answers, one for each operation of IGatewayRestProxy.
        /// </summary>
        public enum GatewayRestEntry
        {
            Configuration,
            Status,
            LogonMessage
        }
    }
}
