/*
 * Shapes a remote channel's outbound rate from link measurements. Start takes the channel's rate
 * limiter and runs a base probe. During the base probe the outbound cap drops to a small fixed
 * value and several probes run on worker threads. Their best RTT and bandwidth go to the adaptive
 * rate logic, whose rate then becomes the cap. A timer then fires periodic latency-only probes
 * that feed the rate logic with RTT and measured outbound throughput, and it reruns a base probe
 * once the last one is older than a configured period. Most members lock the instance, and a null
 * channel marks the shaper stopped, so callbacks that arrive after Stop do nothing.
 */
using System;
using System.Runtime.CompilerServices;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Time;
using Ralsalia.Net.Transport;

namespace Ralsalia.Net.Throttling
{
    public class NetShaper : INetShaper
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(NetShaper));
        private static readonly ILogger netStatLogger = LogFactory.GetNetStatLogger();

        /// <summary>
        /// Outbound cap set for the length of a base probe; it is replaced by the rate logic's
        /// rate, or lifted, when the probe finishes or fails.
        /// </summary>
        private const double ZeroBandwidth = 512;
        private const double UnlimitedBandwidth = Double.PositiveInfinity;

        /// <summary>
        /// A base probe takes at least 3 measurements, and up to 5 when the best RTT so far exceeds
        /// SuspiciousProbeThreshold (250).
        /// </summary>
        private const int BaseProbeMeasures = 3;
        private const int BaseProbeMeasuresSuspect = 5;
        /// <summary>
        /// Age in milliseconds after which the timer reruns a base probe;
        /// netThrottlingBaseProbePeriod overrides it and is read on each check.
        /// </summary>
        private const int DefaultReprobeBasePeriodMs = 300000;
        /// <summary>
        /// Multiplier applied to the timer period when the link is LAN or shaping is disabled.
        /// </summary>
        private const int LanPeriodFactor = 10;

        /// <summary>
        /// TuneProbeOptions doubles the packet-pair size while probe size divided by measured
        /// bandwidth stays below BandwidthProbeError, never going above this cap.
        /// </summary>
        private const int BandwidthProbeMax = 262144;
        private const double BandwidthProbeError = 0.1;

        private const int SuspiciousProbeThreshold = 250;

        private readonly IAdaptiveRateLogic rateLogic;
        private readonly IScheduler scheduler;
        private readonly IThreadSevices threadSevices;

        private readonly ITimer timer;

        /// <summary>
        /// Null before Start and after Stop; IsStopped tests this field, and every callback checks
        /// it before touching the channel or limiter.
        /// </summary>
        private IRemoteChannel remoteChannel;
        private ILinkRateLimiter rateLimiter;

        private bool enabled;
        /// <summary>
        /// Timer period in milliseconds between probes, taken from netThrottlingProbePeriod with a
        /// default of 5000.
        /// </summary>
        private long probePeriod;

        /// <summary>
        /// Starts at DateTime.MinValue so BaseIsTooOld reports true until a base probe has
        /// completed.
        /// </summary>
        private DateTime lastBaseProbe;

        public long ProbePeriod
        {
            set { probePeriod = value; }
            get { return probePeriod; }
        }

        public bool Enabled
        {
            // Disabling lifts the outbound cap at once; enabling applies no rate until a later
            // probe completes.
            [MethodImplAttribute(MethodImplOptions.Synchronized)]
            set
            {
                enabled = value;

                if (!enabled)
                {
                    DisableRateLimits();
                }
            }

            get { return enabled; }
        }

        public NetShaper(IAdaptiveRateLogic rateLogic, IScheduler scheduler, IThreadSevices threadSevices)
        {
            this.rateLogic = rateLogic;
            this.scheduler = scheduler;
            this.threadSevices = threadSevices;

            // SafePeriodicProbe runs whenever this timer fires; ScheduleNextProbe sets its next
            // due time through Reset.
            timer = scheduler.Schedule(SafePeriodicProbe, Ralsalia.Common.Logger.Logger.GetContext());

            enabled = ConfigEnvironment.GetConfigBool("netThrottlingEnabled", true);
            probePeriod = ConfigEnvironment.GetConfigNumericLong("netThrottlingProbePeriod", 5000);
            lastBaseProbe = DateTime.MinValue;
        }

        /// <summary>
        /// Must run before any probing, since it supplies the channel and limiter that the other
        /// methods read. When shaping is disabled no base probe runs, and the timer is armed with
        /// the longer period.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.Synchronized)]
        public void Start(IRemoteChannel channel)
        {
            remoteChannel = channel;
            rateLimiter = remoteChannel.RateLimiter;

            if (enabled)
            {
                SafeLaunchBaseProbe(ProbeOptions.LatencyBandwidthDefault, BaseProbeState.InitialState);
            }
            else
            {
                ScheduleNextProbe();
            }
        }

        /// <summary>
        /// Caps outbound at ZeroBandwidth, then runs the probe as a queued work item outside this
        /// lock. The result comes back through the synchronized OnBaseProbeComplete, and failures
        /// go to HandleProbeError, which lifts the cap.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.Synchronized)]
        private void SafeLaunchBaseProbe(ProbeOptions probeOptions, BaseProbeState baseProbeState)
        {
            if (IsStopped())
            {
                return;
            }

            rateLimiter.Out.MaxAllowedThroughput = ZeroBandwidth;

            threadSevices.QueueWorkItem(() =>
            {
                try
                {
                    remoteChannel.Probe(
                        probeOptions,
                        (rtt, bandwidth) =>
                            OnBaseProbeComplete(probeOptions, baseProbeState, new BaseProbeResult(rtt, bandwidth)));
                }
                catch (Exception e)
                {
                    HandleProbeError(e, true);
                }
            });
        }

        /// <summary>
        /// For base probes the ZeroBandwidth cap is lifted so a failed probe does not leave the
        /// link throttled. Periodic probe errors keep the current cap. In both cases probing
        /// resumes on the next timer tick unless the shaper is stopped.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.Synchronized)]
        private void HandleProbeError(Exception e, bool isBase)
        {
            logger.Debug(String.Format("Unhandled exception on {0} probe: {1}", isBase ? "base" : "", e.Message), e);

            if (isBase && rateLimiter != null)
            {
                rateLimiter.Out.MaxAllowedThroughput = Double.PositiveInfinity;
            }

            if (!IsStopped())
            {
                ScheduleNextProbe();
            }
        }

        [MethodImplAttribute(MethodImplOptions.Synchronized)]
        private void OnBaseProbeComplete(ProbeOptions probeOptions, BaseProbeState baseProbeState, BaseProbeResult newValues)
        {
            if (IsStopped())
            {
                return;
            }

            netStatLogger.DebugFormat("Intermediate link probe: RTT={0:F1}ms, Uplink={1}kb/s", newValues.Rtt,
                              FormatBandwidth(newValues.Bandwidth));

            // Merges the new sample, then either chains another probe carrying the accumulated
            // state or finishes.
            baseProbeState = UpdateBaseProbeState(baseProbeState, newValues);

            if (NeedsMoreBaseProbes(baseProbeState))
            {
                // Options are tuned from the merged result so that later bandwidth probes may use
                // larger packet pairs.
                ProbeOptions newProbeOptions = TuneProbeOptions(probeOptions, baseProbeState.Result);
                SafeLaunchBaseProbe(newProbeOptions, baseProbeState);
            }
            else
            {
                ReportProbeResultsToLog(baseProbeState);

                rateLogic.ReportBase(baseProbeState.Result.Rtt, baseProbeState.Result.Bandwidth);
                // If shaping was disabled while the probe ran, the cap is lifted instead of
                // applied.
                rateLimiter.Out.MaxAllowedThroughput = enabled ? rateLogic.GetRate() : Double.PositiveInfinity;

                // Completion time; BaseIsTooOld measures the base's age from here.
                lastBaseProbe = scheduler.UtcNow;

                ScheduleNextProbe();
            }
        }

        private void ReportProbeResultsToLog(BaseProbeState baseProbeState)
        {
            string logLine = String.Format("Link probe results: RTT={0:F1}ms, Uplink={1}kb/s", baseProbeState.Result.Rtt,
                                           FormatBandwidth(baseProbeState.Result.Bandwidth));
            netStatLogger.Info(logLine);
            logger.Info(logLine);

            ReportLinkState(logger, baseProbeState.Result.Rtt);
        }

        /// <summary>
        /// EmptyResult uses infinite RTT and NaN bandwidth as markers for "no measurement yet";
        /// UpdateBaseProbeState and FormatBandwidth test for them.
        /// </summary>
        private struct BaseProbeResult
        {
            public static readonly BaseProbeResult EmptyResult =
                new BaseProbeResult(Double.PositiveInfinity, Double.NaN);

            public double Rtt;
            public double Bandwidth;

            public BaseProbeResult(double rtt, double bandwidth)
            {
                Rtt = rtt;
                Bandwidth = bandwidth;
            }
        }

        private struct BaseProbeState
        {
            public static readonly BaseProbeState InitialState = new BaseProbeState(BaseProbeResult.EmptyResult, 0);
            public BaseProbeResult Result;
            public int NumMeasures;

            public BaseProbeState(BaseProbeResult result, int numMeasures)
            {
                Result = result;
                NumMeasures = numMeasures;
            }
        }

        /// <summary>
        /// Keeps the lowest RTT and the highest bandwidth. While the current RTT is still infinite
        /// (the first sample after InitialState), bandwidth stays NaN, so that sample contributes
        /// only its RTT. Example: samples (40ms, 100000), (30ms, 80000) and (35ms, 120000) give
        /// (40, NaN, 1), then (30, 80000, 2), then (30, 120000, 3).
        /// </summary>
        private static BaseProbeState UpdateBaseProbeState(BaseProbeState currentState, BaseProbeResult newValues)
        {
            var rtt = Math.Min(newValues.Rtt, currentState.Result.Rtt);
            double bandwidth;

            if (Double.IsInfinity(currentState.Result.Rtt))
            {
                bandwidth = currentState.Result.Bandwidth;
            }
            else if (Double.IsNaN(currentState.Result.Bandwidth))
            {
                bandwidth = newValues.Bandwidth;
            }
            else
            {
                bandwidth = Math.Max(newValues.Bandwidth, currentState.Result.Bandwidth);
            }

            return new BaseProbeState(new BaseProbeResult(rtt, bandwidth), currentState.NumMeasures + 1);
        }

        /// <summary>
        /// Returns true until 3 measurements, or until 5 when the best RTT is above 250 ms. With
        /// the example ending at 30 ms, the third measurement ends the probe; a best RTT of 300 ms
        /// would force two more.
        /// </summary>
        private static bool NeedsMoreBaseProbes(BaseProbeState baseProbeState)
        {
            if (baseProbeState.NumMeasures < BaseProbeMeasures)
            {
                return true;
            }

            if (baseProbeState.Result.Rtt > SuspiciousProbeThreshold &&
                baseProbeState.NumMeasures < BaseProbeMeasuresSuspect)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds new options from the current ones and doubles the packet-pair size when size
        /// divided by bandwidth is below 0.1, capped at 262144. Example: 16384/200000 = 0.082 gives
        /// 32768. NaN bandwidth, or probes that do not measure bandwidth, keep the size.
        /// </summary>
        private static ProbeOptions TuneProbeOptions(ProbeOptions currentOptions, BaseProbeResult currentValues)
        {
            var newProbeOptions = new ProbeOptions(currentOptions.MeasureBandwidth, currentOptions.PacketPairSize);

            if (newProbeOptions.MeasureBandwidth && !Double.IsNaN(currentValues.Bandwidth) &&
                currentOptions.PacketPairSize/currentValues.Bandwidth < BandwidthProbeError)
            {
                newProbeOptions.PacketPairSize = Math.Min(newProbeOptions.PacketPairSize*2, BandwidthProbeMax);
                logger.TraceFormat("Bandwidth probe took a short time - increasing probe size to {0}kb",
                                   FormatBandwidth(newProbeOptions.PacketPairSize));
            }

            return newProbeOptions;
        }

        private void ScheduleNextProbe()
        {
            // The || is evaluated before ?:, so the period is multiplied by 10 when the link is
            // LAN or shaping is off: 5000 ms becomes 50000 ms.
            long timeout = rateLogic.IsLan() || !enabled ? ProbePeriod*LanPeriodFactor : ProbePeriod;
            timer.Reset(TimeSpan.FromMilliseconds(timeout));
        }

        /// <summary>
        /// The null check covers disabling before Start or after Stop.
        /// </summary>
        private void DisableRateLimits()
        {
            if (rateLimiter != null)
            {
                rateLimiter.Out.MaxAllowedThroughput = UnlimitedBandwidth;
            }
        }

        /// <summary>
        /// Converts to the kb/s figure used in logs by dividing by 1024, so 51200 formats as 50.0.
        /// NaN and infinity get text markers because this class uses them for unknown and
        /// unlimited.
        /// </summary>
        private static string FormatBandwidth(double bandwidth)
        {
            if (Double.IsNaN(bandwidth))
            {
                return "[UNKNOWN]";
            }

            if (Double.IsInfinity(bandwidth))
            {
                return "[UNLIMITED]";
            }

            return String.Format("{0:F1}", bandwidth/1024);
        }

        /// <summary>
        /// Timer callback. When shaping is on and the base is stale, it reruns a full base probe,
        /// measuring bandwidth only on LAN links. Otherwise it runs one latency-only probe that
        /// feeds OnPeriodicProbe, and errors on that path are reported as non-base, so the cap
        /// stays.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.Synchronized)]
        private void SafePeriodicProbe(ITimer obj)
        {
            if (IsStopped())
            {
                return;
            }

            if (enabled && BaseIsTooOld())
            {
                ProbeOptions probeOptions = rateLogic.IsLan()
                                                ? ProbeOptions.LatencyBandwidthDefault
                                                : ProbeOptions.LatencyOnly;
                SafeLaunchBaseProbe(probeOptions, BaseProbeState.InitialState);
            }
            else
            {
                logger.VerboseFormat("Periodic probe triggered");

                threadSevices.QueueWorkItem(() =>
                                                {
                                                    try
                                                    {
                                                        remoteChannel.Probe(ProbeOptions.LatencyOnly,
                                                                            OnPeriodicProbe);
                                                    }
                                                    catch (Exception e)
                                                    {
                                                        HandleProbeError(e, false);
                                                    }
                                                });
            }
        }

        /// <summary>
        /// Reads the configured period on each call, so a changed value is used from the next tick.
        /// </summary>
        private bool BaseIsTooOld()
        {
            var reprobeBasePeriod = ConfigEnvironment.GetConfigNumericLong("netThrottlingBaseProbePeriod",
                                                                           DefaultReprobeBasePeriodMs);
            TimeSpan sinceLastBase = scheduler.UtcNow - lastBaseProbe;

            return sinceLastBase.TotalMilliseconds > reprobeBasePeriod;
        }

        /// <summary>
        /// When enabled, reports RTT and the outbound sensor's average throughput to the rate logic
        /// and applies its new rate; when disabled it only logs. It reschedules in both cases.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.Synchronized)]
        private void OnPeriodicProbe(double rtt, double bandwidth)
        {
            if (IsStopped())
            {
                return;
            }

            if (enabled)
            {
                rateLogic.ReportState(rtt, rateLimiter.Out.BandwidthSensor.GetAverageThroughput());
                rateLimiter.Out.MaxAllowedThroughput = rateLogic.GetRate();
            }
            ReportLinkState(netStatLogger, rtt);

            ScheduleNextProbe();
        }

        /// <summary>
        /// Logs RTT, the rate logic's rate, and average and peak throughput for both directions.
        /// </summary>
        private void ReportLinkState(ILogger target, double rtt)
        {
            target.DebugFormat(
                "Link state: RTT={0:F1}ms, MaxRate={1:F1}kb/s, Up={2}kb/s (Peak={3}kb/s), Down={4}kb/s (Peak={5}kb/s)", rtt,
                FormatBandwidth(rateLogic.GetRate()),
                FormatBandwidth(rateLimiter.Out.BandwidthSensor.GetAverageThroughput()),
                FormatBandwidth(rateLimiter.Out.BandwidthSensor.GetPeakThroughput()),
                FormatBandwidth(rateLimiter.In.BandwidthSensor.GetAverageThroughput()),
                FormatBandwidth(rateLimiter.In.BandwidthSensor.GetPeakThroughput()));
        }

        private bool IsStopped()
        {
            return remoteChannel == null;
        }

        /// <summary>
        /// Clearing the channel and limiter turns any pending probe callback into a no-op. The rate
        /// logic is reset as well.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.Synchronized)]
        public void Stop()
        {
            timer.Stop();

            remoteChannel = null;
            rateLimiter = null;

            rateLogic.Reset();
        }

        /// <summary>
        /// The RTT and bandwidth are read from the rate logic, not from the last probe's raw
        /// figures.
        /// </summary>
        public double GetRtt()
        {
            return rateLogic.CurrentBaseRtt;
        }

        public double GetBandwidth()
        {
            return rateLogic.CurrentBaseBandwidth;
        }
    }
}
