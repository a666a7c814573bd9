using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Net.Throttling;
using Ralsalia.Net.Transport;

namespace Ralsalia.Net
{
    /// <summary>
    /// What both ends of a connection offer besides their messages: the link's rate limiter, a
    /// transport probe and a configuration reload.
    /// </summary>
    public interface IRemoteChannel
    {
        ILinkRateLimiter RateLimiter { get; }

        void Probe(ProbeOptions options, OnProbeComplete callback);

        void ReloadConfig(IConfigEnvironmentProvider configProvider);
    }
}
