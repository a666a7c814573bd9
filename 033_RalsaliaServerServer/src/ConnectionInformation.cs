using System;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Net.Throttling;
using Ralsalia.Server.Common.Server;

namespace Ralsalia.Server.Server
{
    /// <summary>
    /// Where an authenticated device connects from: its address, AD site and time zone, and the
    /// rate limiter of its channel, which bandwidth rules tighten.
    /// </summary>
    public class ConnectionInformation : IConnectionInformation
    {
        public ConnectionInformation(ContainerId deviceId, ILinkRateLimiter rateLimiter, AddressItem clientEndPoint, string clientSite, TimeZoneInfo clientTimeZone)
        {
            DeviceId = deviceId;
            RateLimiter = rateLimiter;
            ClientEndPoint = clientEndPoint;
            ClientSite = clientSite;
            ClientTimeZone = clientTimeZone;
        }

        public ContainerId DeviceId { get; private set; }

        public ILinkRateLimiter RateLimiter { get; private set; }

        public AddressItem ClientEndPoint { get; private set; }

        public string ClientSite { get; private set; }

        public TimeZoneInfo ClientTimeZone { get; private set; }
    }
}
