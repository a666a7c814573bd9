using System;
using Ralsalia.Agent.Handlers;
using Ralsalia.Net.Throttling;

namespace Ralsalia.Agent
{
    /// <summary>
    /// Estimates how long an on-demand file takes to arrive: its size over the throughput the
    /// server link has lately received at (bytes per second), with the on-demand downloads already
    /// running sharing that link. Without an active download, a link or any measured throughput
    /// the time is unknown and given as TimeSpan.MaxValue.
    /// </summary>
    public class QuickOnDemandLogic
    {
        private readonly IDownloadController activeController;
        private readonly ILinkRateLimiter rateLimiter;

        public QuickOnDemandLogic(IDownloadController activeController, ILinkRateLimiter rateLimiter)
        {
            this.activeController = activeController;
            this.rateLimiter = rateLimiter;
        }

        public TimeSpan EstimateDownloadTime(long fileSizeInBytes)
        {
            if (activeController == null || rateLimiter == null)
            {
                return TimeSpan.MaxValue;
            }
            double throughput = rateLimiter.In.BandwidthSensor.GetAverageThroughput();
            if (throughput <= 0)
            {
                return TimeSpan.MaxValue;
            }
            double seconds = (double)fileSizeInBytes * (activeController.ConcurrentOnDemandDownloadCounter + 1) / throughput;
            return seconds < TimeSpan.MaxValue.TotalSeconds ? TimeSpan.FromSeconds(seconds) : TimeSpan.MaxValue;
        }
    }
}
