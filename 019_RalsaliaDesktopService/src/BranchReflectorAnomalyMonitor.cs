/*
 * Watches the stream of desktop states for time spent waiting on a branch reflector, and logs a
 * warning event when that wait stays too high. Each reported state is recorded in a queue that
 * gives the percentage of time spent in an anomalous state. An event is raised only when the
 * current state is anomalous, the percentage has reached the threshold configured for that state,
 * and the configured nag interval has passed since the last event. The event text is a report of
 * the percentage, the monitored interval, the cause, the pending base image and layers, and the
 * current and potential branch reflectors. Each part of the report falls back to a placeholder if
 * it cannot be read.
 */
using System;
using System.Globalization;
using Ralsalia.Agent;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Notification;

namespace Ralsalia.Desktop.Service
{
    public class BranchReflectorAnomalyMonitor : IBranchReflectorAnomalyMonitor
    {
        private const EventCodes.MajorCode MajorEventCode = EventCodes.MajorCode.EXCESSIVE_WAIT_BRANCH_REFLECTOR;
        private readonly ILogger logger = LogFactory.GetLogger(typeof(BranchReflectorAnomalyMonitor));
        /// <summary>
        /// Starts at default(DateTime), so the time since the last event is huge on the first
        /// check, and the first qualifying anomaly is never held back by the nag interval.
        /// </summary>
        private DateTime timeStampOfLatestEvent;
        private readonly BranchReflectorQueueOfStates queueOfStates;
        private readonly IEventLogger eventLogger;

        public BranchReflectorAnomalyMonitor()
        {
            eventLogger = T.Self.GetEventLogger();
            queueOfStates = new BranchReflectorQueueOfStates();
            timeStampOfLatestEvent = default(DateTime);
        }

        public void LogState(DesktopState state)
        {
            // When monitoring is turned off in configuration, states are not even recorded, so the
            // queue only covers periods while monitoring was enabled.
            if (!IsBranchReflectorAnomaliesMonitoringEnabled()) return;
            
            queueOfStates.Record(state);

            // The checks short-circuit in this order, so the threshold and nag interval checks are
            // reached only for anomalous states; AlreadySentEvent is true when enough time has
            // passed since the last event.
            if (IsStillInAnomalousState(state) 
                && TooManyAnomalousEventsInMonitoredInterval(state) 
                && AlreadySentEvent())
            {
                SendEvent(state);
            }
        }

        private bool IsBranchReflectorAnomaliesMonitoringEnabled()
        {
            return T.Self.GetConfiguration().GetConfigBool("branchReflectorAnomaliesMonitoringEnabled");
        }

        private bool IsStillInAnomalousState(DesktopState state)
        {
            return DesktopStateLore.IsBranchReflectorAnomalousState(state);
        }

        private bool TooManyAnomalousEventsInMonitoredInterval(DesktopState state)
        {
            var actualPercentOfAnomalousPeriod = queueOfStates.GetPercentOfTimeInAnomalousState();
            var actualAnomalyThreshold = GetThresholdOfLatestAnomaly(state);

            // Example: a busy threshold of 50 with 60% of the interval spent anomalous gives 60 >=
            // 50, so this check passes.
            if (actualPercentOfAnomalousPeriod >= actualAnomalyThreshold)
            {
                logger.VerboseFormat("Send event - anomaly percent >= anomaly percent threshold ({0} >= {1})", actualPercentOfAnomalousPeriod, actualAnomalyThreshold);
                return true;
            }

            logger.VerboseFormat("No event - anomaly percent <= anomaly percent threshold ({0} <= {1})", actualPercentOfAnomalousPeriod, actualAnomalyThreshold);
            return false;
        }

        private void SendEvent(DesktopState state)
        {
            // The timestamp is taken before the event is logged, which restarts the nag interval
            // from this moment.
            timeStampOfLatestEvent = T.Self.DateTimeNow();

            var minorEventCode = ChooseMinorEventCode(state);
            if (minorEventCode != EventCodes.MinorCode.NONE) 
            {
                SendEvent(MajorEventCode, minorEventCode, BuildProblemReport(state));
            }
        }

        private void SendEvent(EventCodes.MajorCode majorEventCode, EventCodes.MinorCode minorEventCode, string problemReport)
        {
            eventLogger.Log(System.Diagnostics.EventLogEntryType.Warning, majorEventCode, minorEventCode, problemReport);
        }

        private EventCodes.MinorCode ChooseMinorEventCode(DesktopState state)
        {
            if (state == DesktopState.BranchReflectorIsBusy)
            {
                return EventCodes.MinorCode.EXCESSIVE_WAIT_BRANCH_REFLECTOR_BUSY;
            }

            if (state == DesktopState.BranchReflectorIsCaching)
            {
                return EventCodes.MinorCode.EXCESSIVE_WAIT_BRANCH_REFLECTOR_CACHING;
            }

            if (state == DesktopState.NoPotentialBranchReflectors)
            {
                return EventCodes.MinorCode.EXCESSIVE_WAIT_BRANCH_REFLECTOR_ABSENT;
            }

            // Reached for any state other than the three handled above;
            // GetThresholdOfLatestAnomaly throws the same way.
            throw new ArgumentOutOfRangeException("state", state, "Latest state is not an anomaly");
        }

        private bool AlreadySentEvent()
        {
            // Example: with a 30 minute nag interval and the last event 20 minutes ago, 20 < 30,
            // so no event is sent; at 30 minutes or more, one is allowed.
            var now = T.Self.DateTimeNow();
            var timeSincelastEventSent = TimeSpanSinceLastEventSent(now);
            var intervalToTriggerNag = TimeSpanIndicatingNagRequired();

            if (timeSincelastEventSent >= intervalToTriggerNag)
            {
                logger.VerboseFormat("Allowed to send event - time since last event > nag interval ({0} >= {1})", timeSincelastEventSent, intervalToTriggerNag);
                return true;
            }

            logger.VerboseFormat("Don't send event - time since last event < nag interval ({0} < {1})", timeSincelastEventSent, intervalToTriggerNag);
            return false;
        }

        private TimeSpan TimeSpanSinceLastEventSent(DateTime now)
        {
            return now - timeStampOfLatestEvent;
        }

        private static TimeSpan CreateTimeSpanFromMinutes(int minutes)
        {
            // The minutes are placed in the minute field and TimeSpan normalizes them, so 90 gives
            // 1 hour 30 minutes.
            return new TimeSpan(0, minutes, 0);
        }

        private string BuildProblemReport(DesktopState state)
        {
            var marquee = T.Self.GetMarquee();
            var agent = T.Self.GetAgent();
            // The percentage is read from the queue a second time here, after the threshold check
            // has already read it.
            return string.Format(CultureInfo.InvariantCulture, "CVD spent {0}% of the last {1} minutes, waiting for a branch reflector.\r\nCause: {2}, Pending BI: {3}, Pending layers: {4}, Current BR: {5}, Potential BRs: {6}",
                queueOfStates.GetPercentOfTimeInAnomalousState(),
                MonitoredIntervalInMinutes(),
                BuildAnomalyName(state),
                BuildLayerName(marquee),
                BuildLayersString(marquee),
                BuildCurrentBRString(agent),
                BuildPotentialBRsString(agent));
        }

        private string BuildPotentialBRsString(IAgent agent)
        {
            try
            {
                // A null list and an empty list both report as "Missing", as does any exception;
                // otherwise the first address of each reflector is joined with commas.
                var brs = agent.GetPotentialBranchReflectorList();

                if (brs == null)
                {
                    return "Missing";
                }
                if (brs.Count == 0)
                {
                    return "Missing";
                }
                return string.Join(",", Array.ConvertAll(brs.ToArray(), (br => br.FirstAddress)));
            }
            catch (Exception)
            {
                return "Missing";
            }
        }

        private string BuildCurrentBRString(IAgent agent)
        {
            try
            {
                var br = agent.GetCurrentBranchReflector();
                if (br == null)
                {
                    return "Missing";
                }
                return br.FirstAddress;
            }
            catch (Exception)
            {
                return "Missing";
            }
        }

        private string BuildLayerName(IMarquee marquee)
        {
            try
            {
                // Any failure reading the download info, such as a null CurrentDownloadCvdInfo,
                // gives "Unknown Layer".
                return BuildLayerName(marquee.CurrentDownloadCvdInfo.PendingBaseImageIdentifier);
            }
            catch (Exception)
            {
                return "Unknown Layer";
            }
        }

        private string BuildLayerName(ImageIdentifier layer)
        {
            if (layer != null)
            {
                // Formats the ID followed by major.minor, so version 3.1 appears as "<ID> 3.1".
                return string.Format(CultureInfo.InvariantCulture, "{0} {1}.{2}", layer.ID,
                                     layer.Version.Major, layer.Version.Minor);
            }
            return "Unknown Layer";
        }

        private string BuildAnomalyName(DesktopState state)
        {
            try
            {
                return Enum.GetName(typeof (DesktopState), state);
            }
            catch (Exception)
            {
                return "Unknown Anomaly";
            }
        }

        private string BuildLayersString(IMarquee marquee)
        {
            try
            {
                // Null or empty pending layers give "None"; otherwise each layer is named by
                // BuildLayerName and the names are joined with commas.
                var pendingLayers = marquee.CurrentDownloadCvdInfo.PendingLayers;
                if (pendingLayers == null)
                {
                    return "None";
                }
                if (pendingLayers.Length == 0)
                {
                    return "None";
                }
                return string.Join(",", Array.ConvertAll(pendingLayers, BuildLayerName));
            }
            catch (Exception)
            {
                return "Unknown Layers";
            }
        }

        private TimeSpan TimeSpanIndicatingNagRequired()
        {
            return CreateTimeSpanFromMinutes(T.Self.GetConfiguration().GetConfigInt("branchReflectorAnomaliesNagIntervalInMinutes"));
        }

        /// <summary>
        /// Each anomalous state has its own configured percentage threshold, looked up again on
        /// every call.
        /// </summary>
        private int GetThresholdOfLatestAnomaly(DesktopState state)
        {
            switch (state)
            {
                case DesktopState.BranchReflectorIsBusy:
                    return T.Self.GetConfiguration().GetConfigInt("branchReflectorBusyEventThreshold");
                case DesktopState.BranchReflectorIsCaching:
                    return T.Self.GetConfiguration().GetConfigInt("branchReflectorCachingEventThreshold");
                case DesktopState.NoPotentialBranchReflectors:
                    return T.Self.GetConfiguration().GetConfigInt("branchReflectorAbsentEventThreshold");
                default:
                    throw new ArgumentOutOfRangeException("state", state, "Latest state is not an anomaly");
            }
        }

        private int MonitoredIntervalInMinutes()
        {
            return T.Self.GetConfiguration().GetConfigInt("branchReflectorAnomaliesMonitoredIntervalInMinutes");
        }
    }
}
