/*
 * Declares a store of StatEvent values keyed by StatEvent.Name, split into a write side and a read
 * side. The write side, IUpdateStatEvents, adds values, marks an event's end time, or resets
 * everything. The read side, IQueryStatEvents, counts, averages and lists values, often limited to
 * a recent TimeSpan. IRetroStats samples the PerformanceCounterNames counters into a dictionary of
 * floats.
 */
using System;
using System.Collections.Generic;

namespace Ralsalia.Common.Stat
{
    #region Interfaces
    public interface IUpdateStatEvents
    {
        void AddValueToStats(StatEvent.Name statEventName, long value);

        void MarkEndEvent(StatEvent.Name statEventName, DateTime eventEndTime);

        void ResetStats();
    }

    public interface IQueryStatEvents
    {
        int CountEventRecurrence(StatEvent.Name statEventName);

        long AvgContinuelTimeSpanInTicks(StatEvent.Name statEventName, TimeSpan timeSpan);

        int CountExistingStatEvents();

        StatValue GetStatEventLastValue(StatEvent.Name statEventName);

        IList<StatValue> GetRecentStatEventValues(StatEvent.Name statEventName, TimeSpan timeSpan);

        /// <summary>
        /// Works on a list the caller passes in rather than looking values up by name.
        /// </summary>
        IList<StatValue> GetRecentStatEventValues(IList<StatValue> values, TimeSpan timeSpan);

        long AvgValueEndedStatEvent(StatEvent.Name name);

        long AvgValuePerTicks(StatEvent.Name name, TimeSpan timeSpan);

        IList<StatValue> GetEndedStatEventValues(StatEvent.Name name);
    }

    public enum PerformanceCounterNames
    {
        AvgTotalCpu,
        AvgClientCpu,
        AvgFreeMem,
        AvgDiskReadTime,
        AvgDiskWriteTime,
        AvgDiskIdleTime,
        AvgDiskQueueLength
    }

    public interface IRetroStats
    {
        System.Collections.Generic.Dictionary<PerformanceCounterNames, float> SamplePerformnaceCounters();
    }
    #endregion
}
