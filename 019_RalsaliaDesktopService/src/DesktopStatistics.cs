/*
 * Tracks how long the desktop spends in each desktop/supplement state pair and in each throttling
 * state, and keeps those totals in an XML file across runs. The constructor loads earlier totals
 * from that file and hands each record to the tracker whose Name equals the record's SourceName.
 * UpdateState and UpdateThrottleState feed in new readings, and Shutdown writes the combined
 * totals back to the same path. Each tracker keys its totals by the ToString text of the state
 * object, so two states only share a total when they print the same text.
 */
using Ralsalia.Desktop.Common;
using System;
using System.Collections.Generic;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using System.IO;
using Ralsalia.Common;
using System.Xml.Serialization;

namespace Ralsalia.Desktop.Service
{
    public class DesktopStatistics : IDesktopStatistics
    {
        /// <summary>
        /// Static so the nested GenericStateTracker can log through it as well.
        /// </summary>
        private static ILogger logger = LogFactory.GetLogger(typeof(DesktopStatistics));

        /// <summary>
        /// The names given to these trackers are also written as SourceName in the saved file, so
        /// changing those strings stops saved records from matching on the next load.
        /// </summary>
        private GenericStateTracker desktopStateWithSupplementTracker;
        private GenericStateTracker throttlingStateTracker;

        public DesktopStatistics()
        {
            string statsXmlPath = StatsPath();

            desktopStateWithSupplementTracker = new GenericStateTracker("Desktop state");
            throttlingStateTracker = new GenericStateTracker("Throttling state");
            
            // Must run after both trackers exist, because AddStatToTracker compares each record
            // with their Name.
            DeserializeStat(statsXmlPath);
        }

        private void DeserializeStat(string statsXmlPath)
        {
            // A failure part way through, such as a malformed record in the file, is only logged
            // at debug level. Records added before the failure stay in the trackers, so a load can
            // be partial.
            try
            {
                // On a first run there is no file yet, and both trackers start with empty totals.
                if (File.Exists(statsXmlPath))
                {
                    var stats = T.Self.XmlDeserializeObject<List<SingleDesktopStatistic>>(statsXmlPath);
                    foreach (var stat in stats)
                    {
                        AddStatToTracker(stat);
                    }
                }
            }
            catch (Exception e)
            {
                logger.DebugFormat("Failed to deserialize stats: {0}", e.Message);
            }
        }

        private static string StatsPath()
        {
            var logDir = T.Self.GetPathLore().GetPath(SpecialPath.MirageLogDir);
            return PathUtils.FullPath(logDir, "desktopStatistics.xml");
        }

        private void AddStatToTracker(SingleDesktopStatistic stat)
        {
            // A record whose SourceName matches neither tracker is dropped. The two names differ,
            // so at most one branch adds it.
            if (stat.SourceName == desktopStateWithSupplementTracker.Name)
            {
                desktopStateWithSupplementTracker.AddStat(stat);
            }

            if (stat.SourceName == throttlingStateTracker.Name)
            {
                throttlingStateTracker.AddStat(stat);
            }
        }

        public void UpdateState(DesktopState state, DesktopSupplementState supplementState)
        {
            desktopStateWithSupplementTracker.Update(new DesktopStateWithSupplement(state, supplementState));
        }

        public void UpdateThrottleState(bool currentThrottleState)
        {
            throttlingStateTracker.Update(new ThrottlingState(currentThrottleState));
        }

        public void Shutdown()
        {
            SafeSerializeStatsToDisk();
        }
        private void SafeSerializeStatsToDisk()
        {
            try
            {
                // Overwrites the file. The constructor merged the earlier totals into the same
                // dictionaries, so the values written add up over all runs. Errors are logged as
                // warnings and are not rethrown, so Shutdown does not throw from here.
                T.Self.XmlSerializeObject<IEnumerable<SingleDesktopStatistic>>(GetSerializableStatistics(), StatsPath());
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to serialize stats: {0}", e.Message);
            }
        }

        /// <summary>
        /// Builds a new list each call, with the desktop-state records first and the throttling
        /// records after them.
        /// </summary>
        public IEnumerable<SingleDesktopStatistic> GetSerializableStatistics()
        {
            List<SingleDesktopStatistic> allStats = new List<SingleDesktopStatistic>();
            allStats.AddRange(desktopStateWithSupplementTracker.GetSerializableStatistics());
            allStats.AddRange(throttlingStateTracker.GetSerializableStatistics());

            return allStats;
        }

        /// <summary>
        /// Credits a state with its time only when a different state replaces it. Time spent in the
        /// current state is not in the totals until the next change.
        /// </summary>
        private class GenericStateTracker
        {
            private Dictionary<string, TimeSpan> stateToTimeSpan;
            private object lastStateObject;
            /// <summary>
            /// Taken from DateTime.UtcNow, so local clock shifts such as daylight saving do not
            /// change measured spans.
            /// </summary>
            private DateTime lastStateChangeTimestamp;

            public GenericStateTracker(string name)
            {
                Name = name;
                lastStateObject = null;
                stateToTimeSpan = new Dictionary<string, TimeSpan>();
            }

            public string Name { get; private set; }

            public void Update(object newStateObject)
            {
                // The first reading only starts the clock, and no time is credited. Time before
                // the first Update is not counted.
                if (lastStateObject == null)
                {
                    logger.DebugFormat("First {0} detected: {1}", Name, newStateObject.ToString());
                    lastStateObject = newStateObject;
                    lastStateChangeTimestamp = DateTime.UtcNow;
                    return;
                }

                // A repeated equal reading leaves the timestamp alone, so the current state's span
                // keeps growing until a real change.
                if (lastStateObject.Equals(newStateObject))
                {
                    return;
                }

                HandleStateChange(newStateObject);
            }

            public IEnumerable<SingleDesktopStatistic> GetSerializableStatistics()
            {
                List<SingleDesktopStatistic> statsList = new List<SingleDesktopStatistic>();
                // One record per state text. TimeSpan.ToString writes the constant format that
                // TimeSpan.Parse in AddStat reads back.
                foreach (var stateId in stateToTimeSpan.Keys)
                {
                    statsList.Add(new SingleDesktopStatistic()
                    {
                        SourceName = Name
                        ,
                        Name = stateId
                        ,
                        TimeSpanString = stateToTimeSpan[stateId].ToString()
                    });
                }

                return statsList;
            }

            private void HandleStateChange(object newStateObject)
            {
                DateTime current = DateTime.UtcNow;
                // Example: state A began at 10:00:00 UTC and B arrives at 10:00:45, so 45 seconds
                // are added to A's total and the clock restarts at 10:00:45.
                TimeSpan currentSpan = current.Subtract(lastStateChangeTimestamp);
                var lastStateId = lastStateObject.ToString();

                AddTimeSpan(lastStateId, currentSpan);

                logger.DebugFormat("{0} change detected, previous state = {1}, new state = {2}, last state timespan = {3} (total {4})",
                    Name, lastStateId, newStateObject.ToString(), currentSpan, stateToTimeSpan[lastStateId]);

                lastStateChangeTimestamp = current;
                lastStateObject = newStateObject;
            }

            private void AddTimeSpan(string stateId, TimeSpan stateTimeSpan)
            {
                // A state seen for the first time starts from a zero span before the addition.
                if (!stateToTimeSpan.ContainsKey(stateId))
                {
                    stateToTimeSpan[stateId] = new TimeSpan();
                }

                stateToTimeSpan[stateId] += stateTimeSpan;
            }

            public void AddStat(SingleDesktopStatistic stat)
            {
                // Text that TimeSpan.Parse cannot read throws here, and the try in DeserializeStat
                // catches it during loading.
                AddTimeSpan(stat.Name, TimeSpan.Parse(stat.TimeSpanString));
            }
        }

        /// <summary>
        /// Wraps the pair so the tracker can compare readings by value. Its ToString text becomes
        /// both the dictionary key and the saved Name.
        /// </summary>
        private class DesktopStateWithSupplement
        {
            private DesktopState state;
            private DesktopSupplementState supplementState;

            public DesktopStateWithSupplement(DesktopState state, DesktopSupplementState supplementState)
            {
                this.state = state;
                this.supplementState = supplementState;
            }

            public override string ToString()
            {
                return string.Format("state={0} supplement={1}", state, supplementState);
            }

            public override bool Equals(object obj)
            {
                if (obj == null)
                {
                    return false;
                }

                // Requires this exact type, so a different state type never compares equal.
                if (obj.GetType() != typeof(DesktopStateWithSupplement))
                {
                    return false;
                }

                DesktopStateWithSupplement other = (DesktopStateWithSupplement)obj;
                return (other.state == state && other.supplementState == supplementState);
            }

            public override int GetHashCode()
            {
                // Equal pairs give equal sums, which keeps the hash consistent with Equals. For
                // example, state 3 with supplement 2 gives 3 + 200 = 203.
                return (int)state + (int)supplementState * 100;
            }
        }

        private class ThrottlingState
        {
            /// <summary>
            /// Its ToString text, throttling=True or throttling=False, is the tracker key, so at
            /// most two totals exist.
            /// </summary>
            private bool throttlingOn;

            public ThrottlingState(bool state)
            {
                this.throttlingOn = state;
            }

            public override string ToString()
            {
                return string.Format("throttling={0}", throttlingOn);
            }

            public override bool Equals(object obj)
            {
                if (obj == null)
                {
                    return false;
                }

                if (obj.GetType() != typeof(ThrottlingState))
                {
                    return false;
                }

                ThrottlingState other = (ThrottlingState)obj;
                return (other.throttlingOn == throttlingOn);
            }

            public override int GetHashCode()
            {
                return throttlingOn ? 1 : 0;
            }
        }
    }
}
