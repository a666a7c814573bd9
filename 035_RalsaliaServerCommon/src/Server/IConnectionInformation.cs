/*
 * Read-only details of one client connection: the device id, a link rate limiter, the client's
 * endpoint, its site and its time zone.
 */
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Net.Throttling;

namespace Ralsalia.Server.Common.Server
{
    public interface IConnectionInformation
    {
        ContainerId DeviceId { get; }
        ILinkRateLimiter RateLimiter { get; }
        AddressItem ClientEndPoint { get; }
        string ClientSite { get; }
        System.TimeZoneInfo ClientTimeZone { get; }
    }
}
