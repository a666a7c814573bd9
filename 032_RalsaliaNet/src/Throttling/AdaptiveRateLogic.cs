using System;
using System.Linq;
using Ralsalia.Common.Logger;

namespace Ralsalia.Net.Throttling
{
    /// <summary>
    /// Adaptive link rate control entity, inspired by TCP's technique
    /// </summary>
    public class AdaptiveRateLogic : IAdaptiveRateLogic
    {
        /// <summary>
        /// This class' own logger.
        /// </summary>
        private static readonly ILogger logger = Common.Logger.LogFactory.GetLogger(typeof(AdaptiveRateLogic));
        /// <summary>
        /// Lowest allowed latency difference for transient spike detection.
        /// </summary>
        private const int DefaultMinAllowedDelta = 250;
        /// <summary>
        /// Highest allowed latency difference for transient spike detection.
        /// </summary>
        private const int DefaultMaxAllowedDelta = 1500;
        /// <summary>
        /// RTT guess for LAN detection.
        /// </summary>
        private const long DefaultLanRtt = 5;
        /// <summary>
        /// Bandwidth guess for LAN detection.
        /// </summary>
        private const long DefaultLanBandwidth = 5 * 1024 * 1024;
        /// <summary>
        /// Increase by a factor of roughly 10%.
        /// </summary>
        private const double DefaultIncreaseFactor = 1.1;
        /// <summary>
        /// Decrease by roughly 20%.
        /// </summary>
        private const double DefaultDecreaseFactor = 0.8;

        /// <summary>
        /// Low threshold for link load.
        /// </summary>
        private const double MinLinkUtilization = 0.4;
        /// <summary>
        /// High threshold for link load.
        /// </summary>
        private const double FreeLinkUtilization = 0.85;
        /// <summary>
        /// Link peak change threshold.
        /// </summary>
        private const double LinkChangeTrigger = 0.4;
        /// <summary>
        /// Negative probes threshold.
        /// </summary>
        private const int NegativeProbeThreshold = 2;
        /// <summary>
        /// Positive probes threshold.
        /// </summary>
        private const int PositiveProbeThreshold = 4;
        /// <summary>
        /// Failed probes threshold.
        /// </summary>
        private const int FailedProbeThreshold = 3;

        /// <summary>
        /// Fast changes factor.
        /// </summary>
        private const int FastFactor = 3;
        /// <summary>
        /// Exact peak epsilon factor.
        /// </summary>
        private const int EpsilonFactor = 5;

        /// <summary>
        /// Minimum allowed rate [bytes/second].
        /// </summary>
        private const double MinimumRate = 512;
        /// <summary>
        /// Fast minimum allowed rate [bytes/second].
        /// </summary>
        private const double FastMinimumRate = 4 * 1024;
        /// <summary>
        /// Maximum allowed rate [bytes/second].
        /// </summary>
        private const double MaximumRate = 25 * 1024 * 1024;
        /// <summary>
        /// Unlimited rate.
        /// </summary>
        private const double UnlimitedRate = double.PositiveInfinity;

        /// <summary>
        /// Current rate [bytes/second].
        /// </summary>
        private double currentRate;
        /// <summary>
        /// Successful probes count.
        /// </summary>
        private int successfulProbes;
        /// <summary>
        /// Failed probes count.
        /// </summary>
        private int failedProbes;
        /// <summary>
        /// Internal trend.
        /// </summary>
        private Trend trend;
        /// <summary>
        /// Last calculated rate [bytes/second].
        /// </summary>
        private double lastRate;
        /// <summary>
        /// Last peak calculation [bytes/second].
        /// </summary>
        private double lastPeak;

        /// <summary>
        /// Gets the current base (minimum allowed) observed RTT [ms].
        /// </summary>
        public double CurrentBaseRtt
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the current base (maximal allowed) bandwidth [bytes/second].
        /// </summary>
        public double CurrentBaseBandwidth
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the last reported RTT.
        /// </summary>
        public double LastRtt
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AdaptiveRateLogic"/> class.
        /// </summary>
        public AdaptiveRateLogic()
        {
            this.Reset();
        }

        /// <summary>
        /// Reports a new base value and calculates a new estimate.
        /// </summary>
        /// <param name="rtt">Estimate base RTT [ms].</param>
        /// <param name="bandwidth">Estimate base bandwidth [bytes/second].</param>
        public void ReportBase(double rtt, double bandwidth)
        {
            // A NaN argument keeps the previous value. The rate is only recomputed when both
            // values are given.
            this.CurrentBaseRtt = double.IsNaN(rtt) ? this.CurrentBaseRtt : rtt;
            this.CurrentBaseBandwidth = double.IsNaN(bandwidth) ? this.CurrentBaseBandwidth : bandwidth;

            if (!(double.IsNaN(rtt) || double.IsNaN(bandwidth)))
            {
                this.ResetCurrentRate();
            }
        }

        /// <summary>
        /// Resets the current estimated rate
        /// </summary>
        private void ResetCurrentRate()
        {
            // Starts at 85% of the base bandwidth, and never below 512 bytes/s.
            this.currentRate = this.IsLan() ? double.PositiveInfinity : Math.Max(MinimumRate, this.CurrentBaseBandwidth * FreeLinkUtilization);
            // Keeps lastRate finite when the rate is unlimited, so a later drop has a real rate to
            // work from.
            this.lastRate = this.IsUnlimitedRate() ? MaximumRate : this.currentRate;
            this.lastPeak = this.lastRate;

            if (this.IsLanSuspect())
            {
                // On a possible LAN, grow quickly. A peak of 512 bytes/s keeps the rebuild and
                // exact-peak branches from limiting growth, and ChangeTrend keeps the Fast flag
                // while the rate stays above about 717 bytes/s.
                this.trend = Trend.FastIncrease;
                this.lastPeak = MinimumRate;
            }
        }

        /// <summary>
        /// Reports current base RTT and average link load.
        /// </summary>
        /// <param name="probeRtt">Reported RTT [ms].</param>
        /// <param name="avgTransfer">Reported average transfer [bytes/second].</param>
        public void ReportState(double probeRtt, double avgTransfer)
        {
            // Runs before the spike test so that a new, lower floor becomes the base the probe is
            // measured against.
            this.UpdateRttValues(probeRtt);

            if (this.ExceedsLimit(probeRtt))
            {
                this.failedProbes++;
                this.successfulProbes = 0;

                // During a drop, up to two spikes in a row are tolerated and the third decreases
                // the rate. Outside a drop, the first spike decreases at once.
                if (IsDrop(this.trend) && this.failedProbes < FailedProbeThreshold)
                {
                    logger.TraceFormat("Transient spike: Base={0:F1}ms, Current={1:F1}ms", this.CurrentBaseRtt, probeRtt);
                }
                else
                {
                    logger.DebugFormat("Link probe reports latency spike: Base={0:F1}ms, Current={1:F1}ms", this.CurrentBaseRtt, probeRtt);
                    // The rate changes before the trend, so DecreaseRate and its factor see the
                    // previous trend, and LinkChangeDetected sees the new rate.
                    this.DecreaseRate();
                    this.ChangeTrend(Trend.Drop);
                }

                return;
            }
            else
            {
                this.failedProbes = 0;
                this.successfulProbes++;

                if (this.ShouldIncrease(avgTransfer))
                {
                    // Same order as for a drop: the increase uses the previous trend, such as
                    // FastIncrease for the larger minimum step.
                    this.IncreaseRate();
                    this.ChangeTrend(Trend.Increase);
                }
            }
        }

        /// <summary>
        /// Detects possible LAN-based new session.
        /// </summary>
        /// <returns>Whether a LAN network is suspected or not.</returns>
        public bool IsLan()
        {
            // An unset bandwidth, or an RTT still at its reset value of infinity, is treated as
            // LAN, which means unlimited.
            if (double.IsInfinity(this.CurrentBaseRtt) ||
                double.IsNaN(this.CurrentBaseRtt) || double.IsNaN(this.CurrentBaseBandwidth))
            {
                // The value is too large to calculate, or has not been set yet
                return true;
            }

            double lanRtt = Ralsalia.Common.ConfigEnvironments.ConfigEnvironment.GetConfigNumericLong("netThrottlingLanRtt", DefaultLanRtt);
            double lanBandwidth = Ralsalia.Common.ConfigEnvironments.ConfigEnvironment.GetConfigNumericLong("netThrottlingLanBandwidth", DefaultLanBandwidth);

            // Both conditions are needed: RTT below 5 ms and bandwidth above 5 MiB/s by default.
            return LessThen(this.CurrentBaseRtt, lanRtt) && LessThen(lanBandwidth, this.CurrentBaseBandwidth);
        }

        /// <summary>
        /// Detects possible LAN-based session or RTT noise
        /// </summary>
        /// <returns>Whether possible LAN-based session or RTT noise is suspected or not</returns>
        public bool IsLanSuspect()
        {
            if (this.IsLan())
            {
                return true;
            }

            // Only one value means possible multiple estimation errors
            double lanRtt = Ralsalia.Common.ConfigEnvironments.ConfigEnvironment.GetConfigNumericLong("netThrottlingLanRtt", DefaultLanRtt);
            double lanBandwidth = Ralsalia.Common.ConfigEnvironments.ConfigEnvironment.GetConfigNumericLong("netThrottlingLanBandwidth", DefaultLanBandwidth);

            // Either condition alone is enough here, which allows for one of the two estimates
            // being wrong.
            return LessThen(this.CurrentBaseRtt, lanRtt) || LessThen(lanBandwidth, this.CurrentBaseBandwidth);
        }

        /// <summary>
        /// Gets the current rate [bytes/second].
        /// </summary>
        /// <returns>Current rate [bytes/second].</returns>
        public double GetRate()
        {
            return this.currentRate;
        }

        /// <summary>
        /// Resets current logic state.
        /// </summary>
        public void Reset()
        {
            // Infinity lets the first reported probe become the RTT floor. NaN marks the bandwidth
            // as unset. The rate stays NaN until ReportBase receives both values.
            this.CurrentBaseRtt = double.PositiveInfinity;
            this.CurrentBaseBandwidth = double.NaN;
            this.successfulProbes = 0;
            this.trend = Trend.Increase;
            this.currentRate = double.NaN;
            this.lastRate = 0;
            this.lastPeak = 0;
        }

        /// <summary>
        /// Sets a custom peak
        /// </summary>
        /// <param name="peak">Custom peak definition [bytes/s]</param>
        public void SetCustomPeak(double peak)
        {
            this.lastPeak = peak;
        }

        /// <summary>
        /// Detects a networking link change.
        /// </summary>
        /// <returns>Whether a networking link change was detected or not.</returns>
        private bool LinkChangeDetected()
        {
            // A peak of 0 (after Reset) or infinity gives no reference to compare against.
            if (!this.IsDefinedLastPeak())
            {
                return false;
            }

            // A change means the rate is more than 40% away from the peak. Example: with a peak of
            // 100 KB/s, below 60 or above 140 KB/s.
            return (this.currentRate < this.lastPeak * (1 - LinkChangeTrigger)) ||
                (this.currentRate > this.lastPeak * (1 + LinkChangeTrigger));
        }

        /// <summary>
        /// Changes the internal trend.
        /// </summary>
        /// <param name="t">New trend.</param>
        private void ChangeTrend(Trend t)
        {
            // Each trend change restarts both probe counters, so after every increase another full
            // run of good probes is needed.
            this.successfulProbes = 0;
            this.failedProbes = 0;
            this.trend = t;

            if (this.LinkChangeDetected())
            {
                this.trend |= Trend.Fast;
            }
        }

        /// <summary>
        /// Determines necessity to increase.
        /// </summary>
        /// <param name="avgTransfer">Average transfer rate.</param>
        /// <returns>Whether a rate increase is necessary.</returns>
        private bool ShouldIncrease(double avgTransfer)
        {
            // Link is not used - don't increase!
            if (!this.LinkIsUsed(avgTransfer))
            {
                return false;
            }

            // If the trend is drop then we need to be conservative
            if (IsDrop(this.trend) && this.successfulProbes >= NegativeProbeThreshold)
            {
                return true;
            }

            // We're more optimistic in good conditions
            if (!IsDrop(this.trend) && this.successfulProbes >= PositiveProbeThreshold)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Updates RTT related variables.
        /// </summary>
        /// <param name="rtt">Reported RTT [ms].</param>
        private void UpdateRttValues(double rtt)
        {
            this.LastRtt = rtt;

            // Specific detection of the floor.
            if (this.LastRtt < this.CurrentBaseRtt)
            {
                this.CurrentBaseRtt = this.LastRtt;
            }
        }

        /// <summary>
        /// Determines whether the link is actually used.
        /// </summary>
        /// <param name="avgTransfer">Average transfered bytes.</param>
        /// <returns>Whether the link is in use or not.</returns>
        private bool LinkIsUsed(double avgTransfer)
        {
            // An idle link gives no evidence about capacity, so it must carry more than 40% of the
            // current rate before any increase.
            return avgTransfer > currentRate * MinLinkUtilization;
        }

        /// <summary>
        /// Increases the rate by some factor.
        /// </summary>
        private void IncreaseRate()
        {
            // This is a LAN connection, we do not need control in a realistic scenario
            // for this kind of connections.
            if (this.IsLan())
            {
                this.currentRate = double.PositiveInfinity;
                return;
            }

            double increaseFactor = this.CalculateIncreaseFactor();

            // Keeps the rate held before this increase, so a following spike can return to it.
            this.lastRate = this.currentRate;
            this.currentRate = IncreaseByFactor(this.currentRate, increaseFactor);

            logger.DebugFormat("Increasing rate to {0}kb/s [trend: {1}, peak: {2}kb/s]", FormatBandwidth(this.currentRate), this.trend, FormatBandwidth(this.lastPeak));

            // An unlimited rate is never increased again, because LinkIsUsed cannot exceed
            // infinity. Only a spike brings it back to a finite value.
            if (this.currentRate == double.PositiveInfinity)
            {
                // The link's base bandwidth has unlimited size.
                this.CurrentBaseBandwidth = double.PositiveInfinity;
            }
        }

        /// <summary>
        /// Increases an amount by some factor.
        /// </summary>
        /// <param name="current">Current rate.</param>
        /// <param name="increaseFactor">Increase factor.</param>
        /// <returns>Increased rate.</returns>
        private double IncreaseByFactor(double current, double increaseFactor)
        {
            // Allow at most the maximum rate
            if (current * increaseFactor > MaximumRate)
            {
                return double.PositiveInfinity;
            }

            double minimumRate = (this.trend == Trend.FastIncrease) ? FastMinimumRate : MinimumRate;

            // Special condition to help gain bandwidth at small rates
            if (!((current * increaseFactor) >= current + minimumRate))
            {
                return current + minimumRate;
            }

            return current * increaseFactor;
        }

        /// <summary>
        /// Decreases the rate by some factor.
        /// </summary>
        private void DecreaseRate()
        {
            // This is a LAN connection, we do not need control in a realistic scenario
            // for this kind of connections.
            if (this.IsLan())
            {
                this.currentRate = double.PositiveInfinity;
                return;
            }

            // Leaving a non-drop trend, so the rate held before the latest increase becomes the
            // peak that later increases aim back at.
            if (!IsDrop(this.trend))
            {
                this.lastPeak = this.lastRate;
            }

            // Must run before lastRate is overwritten, because the factor reads both lastRate and
            // currentRate.
            double decreaseFactor = this.CalculateDecreaseFactor();

            this.lastRate = this.currentRate;
            
            // An unlimited rate cannot be scaled, so a spike brings it back under the ceiling,
            // e.g. 25 MiB/s * 0.8 = 20 MiB/s. Finite rates never fall below 512 bytes/s.
            this.currentRate = this.IsUnlimitedRate()
                ? MaximumRate * decreaseFactor
                : Math.Max(MinimumRate, this.currentRate * decreaseFactor);

            logger.DebugFormat("Decreasing rate to {0}kb/s [trend: {1}]", FormatBandwidth(this.currentRate), this.trend);
        }

        /// <summary>
        /// Calculates the rate increase factor.
        /// </summary>
        /// <returns>Increase factor.</returns>
        private double CalculateIncreaseFactor()
        {
            double incrementFactor = Ralsalia.Common.ConfigEnvironments.ConfigEnvironment.GetConfigNumericDouble("netThrottlingIncreaseRate", DefaultIncreaseFactor);

            if (this.currentRate < FreeLinkUtilization * this.lastPeak)
            {
                // Rebuild connection capacity
                double extraIncrease = Math.Max(incrementFactor, FreeLinkUtilization * this.lastPeak / this.currentRate);

                return Math.Min(GetFast(incrementFactor), extraIncrease);
            }
            if (this.LookupExactPeak(this.currentRate, incrementFactor))
            {
                // Try to find 110% of peak (thus enabling 1-10% capacity overflows from time to time)
                // One more necessary step if we're lucky, causing the estimation to hold good
                // for many moths.
                double linkPeakDelta = this.lastPeak * incrementFactor / this.currentRate - 1;

                return 1 + linkPeakDelta / 2;
            }
            if (this.trend == Trend.FastIncrease)
            {
                return GetFast(incrementFactor);
            }

            return incrementFactor;
        }

        /// <summary>
        /// Determines whether rate is near peak region.
        /// </summary>
        /// <param name="rate">Rate to check.</param>
        /// <param name="increaseFactor">Current increase factor.</param>
        /// <returns>Whether an exact peak was hit or not.</returns>
        private bool LookupExactPeak(double rate, double increaseFactor)
        {
            if (!IsDefinedLastPeak())
            {
                return false;
            }

            // Window around the peak. With factor 1.1, epsilonDelta is 0.02 and the window is
            // (0.98 * peak, 1.08 * peak), so steps toward 110% stop once the rate reaches 108% of
            // the peak.
            double epsilonDelta = (increaseFactor - 1) / EpsilonFactor;
            double minRate = this.lastPeak * (1 - epsilonDelta);
            double maxRate = this.lastPeak * (increaseFactor - epsilonDelta);

            return rate > minRate && rate < maxRate;
        }

        /// <summary>
        /// Gets a fast factor.
        /// </summary>
        /// <param name="ratio">Regular ratio.</param>
        /// <returns>Fast ratio.</returns>
        private static double GetFast(double ratio)
        {
            // Cubes the ratio: 1.1 becomes 1.331 and 0.8 becomes 0.512.
            return (double)Math.Pow(ratio, FastFactor);
        }

        /// <summary>
        /// Calculates the rate decrease factor.
        /// </summary>
        /// <returns>Rate decrease factor.</returns>
        private double CalculateDecreaseFactor()
        {
            // On the first drop after increasing, undo the last increase by returning to the rate
            // held before it. Example: 110 KB/s back to 100 KB/s gives factor 0.909. Equal or
            // unset lastRate is excluded because it would give a factor of 1 or 0.
            if (!IsDrop(this.trend) && this.IsDefinedLastRate() && !this.IsUnlimitedRate())
            {
                // Cut rate to last rate level
                return this.lastRate / this.currentRate;
            }
            else
            {
                double decreaseFactor = Ralsalia.Common.ConfigEnvironments.ConfigEnvironment.GetConfigNumericDouble("netThrottlingDecreaseRate", DefaultDecreaseFactor);

                if (this.trend == Trend.FastDrop)
                {
                    return GetFast(decreaseFactor);
                }

                return decreaseFactor;
            }
        }

        /// <summary>
        /// Determines whether last rate is well-defined.
        /// </summary>
        /// <returns>Whether the last rate is well defined or not.</returns>
        private bool IsDefinedLastRate()
        {
            // Zero means never set, as after Reset.
            return this.lastRate > 0 && this.lastRate != this.currentRate;
        }

        /// <summary>
        /// Determines whether last peak is well-defined.
        /// </summary>
        /// <returns>Whether the last peak is well defined or not.</returns>
        private bool IsDefinedLastPeak()
        {
            return this.lastPeak > 0 && !double.IsInfinity(this.lastPeak);
        }

        /// <summary>
        /// Determines whether the link is unlimited.
        /// </summary>
        /// <returns>Whether rate is unlimited or not.</returns>
        private bool IsUnlimitedRate()
        {
            return double.IsInfinity(this.currentRate);
        }

        /// <summary>
        /// Determines whether the reported value exceeds the limits.
        /// </summary>
        /// <param name="rtt">Reported RTT.</param>
        /// <returns>Whether the value exceeds the reported limit or not.</returns>
        private bool ExceedsLimit(double rtt)
        {
            // A missing RTT counts as a spike.
            if (double.IsNaN(rtt))
            {
                return true;
            }

            double minAllowedDelta = Ralsalia.Common.ConfigEnvironments.ConfigEnvironment.GetConfigNumericLong("netThrottlingMinLatencySpike", DefaultMinAllowedDelta);
            double maxAllowedDelta = Ralsalia.Common.ConfigEnvironments.ConfigEnvironment.GetConfigNumericLong("netThrottlingMaxLatencySpike", DefaultMaxAllowedDelta);

            // Allowed spike is the base RTT clamped to [250, 1500] ms. Example: a base of 40 ms
            // allows 250 ms, so a probe above 290 ms is a spike. A base of 800 ms allows up to
            // 1600 ms.
            double allowedDelta = Math.Min(maxAllowedDelta, Math.Max(minAllowedDelta, this.CurrentBaseRtt));

            return rtt - this.CurrentBaseRtt > allowedDelta;
        }

        /// <summary>
        /// Determines whether one double is less than another (NaN safe).
        /// </summary>
        /// <param name="d1">Lhs double.</param>
        /// <param name="d2">Rhs double.</param>
        /// <returns>Whether the lhs value is less than the rhs value, or false in case of NaN.</returns>
        private static bool LessThen(double d1, double d2)
        {
            // Any NaN operand gives false, so a missing value never satisfies a threshold.
            return !double.IsNaN(d1) && !double.IsNaN(d2) && d1 < d2;
        }

        /// <summary>
        /// Formats a bandwidth for display.
        /// </summary>
        /// <param name="rate">Bandwidth to be displayed.</param>
        /// <returns>Displayable string.</returns>
        private static string FormatBandwidth(double rate)
        {
            if (double.IsInfinity(rate))
            {
                return "[UNLIMITED]";
            }

            // Divides by 1024, so 2560 bytes/s is shown as "2.5".
            return string.Format("{0:F1}", rate / 1024);
        }

        /// <summary>
        /// Determines whether a trend is drop.
        /// </summary>
        /// <param name="trend">Trend to check.</param>
        /// <returns>Whether the trend is a drop or not.</returns>
        private static bool IsDrop(Trend trend)
        {
            // True for both Drop and FastDrop.
            return (trend & Trend.Drop) != 0;
        }

        /// <summary>
        /// Special trends enum.
        /// </summary>
        [Flags]
        private enum Trend
        {
            /// <summary>
            /// Regular increase.
            /// </summary>
            Increase = 1,
            /// <summary>
            /// Regular decrease.
            /// </summary>
            Drop = 2,
            /// <summary>
            /// A fast mode (special variation on increase/drop modes).
            /// </summary>
            Fast = 4,
            /// <summary>
            /// A fast version of Increase.
            /// </summary>
            FastIncrease = Increase | Fast,
            /// <summary>
            /// A fast version of Drop.
            /// </summary>
            FastDrop = Drop | Fast
        }
    }
}
