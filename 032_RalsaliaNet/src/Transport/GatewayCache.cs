using System.Collections.Generic;
using System.Net;

namespace Ralsalia.Net.Transport
{
    /// <summary>
    /// Remembers which server addresses turned out to be gateways, so that later connections to
    /// them start in gateway mode.
    /// </summary>
    public interface IGatewayCache
    {
        bool IsCachedGateway(string host, IPAddress address);

        void CacheGateway(string host, IPAddress address);
    }

    /// <summary>
    /// An in-memory IGatewayCache for the life of the process.
    /// </summary>
    public class GatewayCache : IGatewayCache
    {
        private readonly HashSet<string> gateways = new HashSet<string>();

        public bool IsCachedGateway(string host, IPAddress address)
        {
            lock (gateways)
            {
                return gateways.Contains(Key(host, address));
            }
        }

        public void CacheGateway(string host, IPAddress address)
        {
            lock (gateways)
            {
                gateways.Add(Key(host, address));
            }
        }

        private static string Key(string host, IPAddress address)
        {
            return (host ?? string.Empty).ToLowerInvariant() + "|" + address;
        }
    }
}
