using System;

namespace Ralsalia.Net.Throttling
{
    /// <summary>
    /// Paces traffic between MinAllowedThroughput and MaxAllowedThroughput. Transfers below
    /// MinBytesToPace are not paced, and sleeps are kept between MinSleepTime and MaxSleepTime.
    /// </summary>
    public interface IRateLimiter : IDisposable, IConnectionObserver
    {
        /// <summary>
        /// Gets the bandwidth sensor for this rate limiter
        /// </summary>
        IBandwidthSensor BandwidthSensor { get; }

        /// <summary>
        /// Gets or sets the minimum throughput in b/s the rate limiter is allowed 
        /// to throttle down the throughput.
        /// </summary>
        double MinAllowedThroughput { get; set; }

        /// <summary>
        /// Gets or sets the maximum throughput in b/s the rate limiter is allowed 
        /// to throttle up the throughput.
        /// </summary>
        double MaxAllowedThroughput { get; set; }

        /// <summary>
        /// Gets or sets the minimal amount of time in milliseconds the rate limiter uses to update its statistics.
        /// </summary>
        /// <value>The pacing reset time in milliseconds.</value>
        int PacingResetTime { get; set; }

        /// <summary>
        /// Gets or sets the minimum sleep time after a pacing call is made.
        /// </summary>
        /// <value>The min sleep time in milliseconds.</value>
        int MinSleepTime { get; set; }

        /// <summary>
        /// Gets or sets the maximum sleep time after a pacing call is made.
        /// </summary>
        /// <value>The max sleep time in milliseconds.</value>
        int MaxSleepTime { get; set; }

        /// <summary>
        /// Gets or sets the minimum bytes that must be streamed to initialize a pacing operation.
        /// </summary>
        /// <value>The minimum bytes to pace count.</value>
        int MinBytesToPace { get; set; }

        /// <summary>
        /// Paces the streaming of the given number of bytes.
        /// </summary>
        /// <param name="bytes">The number of bytes that is allowed to be streamed at a time.</param>
        /// <param name="onPaceCompleted">The callback that is executed when the pacing is done.</param>
        AsyncPaceStatus Pace(long bytes, Action onPaceCompleted);
    }
}
