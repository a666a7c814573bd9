/*
 * Records timestamped values per event name and answers average queries over them, with one
 * ReaderWriterLockSlim guarding access. Each name maps to a SortedDictionary keyed by the time a
 * value was added, so Values.Last() is the latest entry. AddValueToStats adds values and
 * MarkEndEvent closes them, and the averages use only ended values. Each query helper takes and
 * releases the read lock on its own, so a compound query reads the data in separate steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Time;


namespace Ralsalia.Common.Stat
{
    public class StatTracker : IQueryStatEvents, IUpdateStatEvents
    {
        private readonly Dictionary<StatEvent.Name, SortedDictionary<DateTime, StatValue>> statDictionary;
        private readonly ReaderWriterLockSlim cacheLock;
        private readonly ITimeService timeService;
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(StatTracker));

        public StatTracker(ITimeService timeService)
        {
            statDictionary = new Dictionary<StatEvent.Name, SortedDictionary<DateTime, StatValue>>();
            cacheLock = new ReaderWriterLockSlim();
            this.timeService = timeService;
        }

        public void AddValueToStats(StatEvent.Name statEventName, long value)
        {
            cacheLock.EnterWriteLock();
            try
            {
                //Create dictionary on first time event added
                if (!IsEventExist(statEventName))  
                {
                    statDictionary.Add(statEventName, new SortedDictionary<DateTime, StatValue>());
                }
                if (ShouldAddValue(statEventName))
                {
                    try
                    {
                        // The key is the current time, so two adds with the same timestamp
                        // collide; the duplicate-key ArgumentException is caught and that value is
                        // dropped.
                        statDictionary[statEventName].Add(timeService.UtcNow, new StatValue(value, statEventName, timeService));
                    }
                    catch(ArgumentException)
                    {
                        logger.TraceFormat("Couldn't add StatEvent {0}. Event is still on going or key already exist", statEventName);
                    }
                }
            }
            finally
            {
                cacheLock.ExitWriteLock();
            }
        }
        /// <summary>
        /// A momentary event always accepts a new value. A continuous event accepts one only when
        /// it has no values yet or its latest value has ended, so at most one continuous value is
        /// open at a time.
        /// </summary>
        private bool ShouldAddValue(StatEvent.Name name)
        {
           return (StatEvent.eventToTypeDictionary[name] == StatEvent.Type.Momentary||
                   statDictionary[name].Count == 0 ||
                   !statDictionary[name].Values.Last().IsStatEventOngoing());
        }
       
        public void MarkEndEvent(StatEvent.Name statEventName, DateTime eventEndTime)
        {
            // An unknown name is ignored. The end time goes to the latest value, whether or not
            // that value has already ended.
            if (!IsEventExist(statEventName))
            {
                return;
            }
            cacheLock.EnterWriteLock();
            try
            {
                statDictionary[statEventName].Values.Last().MarkEndEvent(eventEndTime);
                return;
            }
            finally
            {
                cacheLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Filters in three passes: ended values, then those started within timeSpan before now,
        /// then those whose name is Continuel. All values share one name here, so a momentary name
        /// yields an empty list and a result of 0.
        /// </summary>
        public long AvgContinuelTimeSpanInTicks(StatEvent.Name statEventName, TimeSpan timeSpan)
        {
            if (CountEventRecurrence(statEventName) == 0)
            {
                return 0;
            }
            IList<StatValue> statValues = GetEndedStatEventValues(statEventName);
            statValues = GetRecentStatEventValues(statValues, timeSpan);
            statValues = GetContinuelEvents(statValues);
            return AvgSpanTimeInTicks(statValues);
        }

        public long AvgValueEndedStatEvent(StatEvent.Name name)
        {
            // The name must have been added at least once, because the indexer in
            // GetEndedStatEventValues throws otherwise. The average uses integer division: values
            // 10 and 15 give 12.
            IList<StatValue> statValues = GetEndedStatEventValues(name);
            int numberOfValues = statValues.Count;
            long sumOfValues = statValues.Sum(value => value.Value);
            return numberOfValues != 0 ? sumOfValues/numberOfValues : 0;
        }

        public long AvgValuePerTicks(StatEvent.Name name, TimeSpan timeSpan)
        {
            long ticks = AvgContinuelTimeSpanInTicks(name, timeSpan);
            // Both averages are integers, so the result truncates: an average value of 500 over an
            // average span of 10,000,000 ticks (one second) gives 0.
            return ticks != 0 ? AvgValueEndedStatEvent(name) / ticks : 0;
        }


        /// <summary>
        /// Runs under the write lock.
        /// </summary>
        public void ResetStats()
        {
            cacheLock.EnterWriteLock();
            try
            {
                if (statDictionary != null && statDictionary.Any())
                {
                    statDictionary.Clear();
                }
            }
            finally
            {
                cacheLock.ExitWriteLock();
            }
        }

        public int CountEventRecurrence(StatEvent.Name statEventName)
        {
            // Takes the read lock only when this thread does not already hold one, because the
            // lock's default no-recursion policy throws on re-entry. The flag is true when this
            // call took the lock and so must release it.
            bool isReadLockHeldBedore = false;
            if (!cacheLock.IsReadLockHeld)
            {
                cacheLock.EnterReadLock();
                isReadLockHeldBedore = true;
            }
            try
            {
                return IsEventExist(statEventName) ? statDictionary[statEventName].Keys.Count() : 0;
            }
            finally
            {
                if (isReadLockHeldBedore)
                {
                    cacheLock.ExitReadLock();
                }
            }

        }

        public int CountExistingStatEvents()
        {
            cacheLock.EnterReadLock();
            try
            {
                return statDictionary.Count;
            }
            finally
            {
                cacheLock.ExitReadLock();
            }
        }

        public StatValue GetStatEventLastValue(StatEvent.Name statEventName)
        {
            cacheLock.EnterReadLock();
            try
            {
                // Throws for a name that was never added; otherwise returns the value with the
                // latest start key.
                return statDictionary[statEventName].Values.Last();
            }
            finally
            {
                cacheLock.ExitReadLock();
            }

        }

        public IList<StatValue> GetRecentStatEventValues(StatEvent.Name statEventName, TimeSpan timeSpan)
        {
            cacheLock.EnterReadLock();
            try
            {
                // Keeps values that started strictly after now minus timeSpan, so with a
                // five-minute span a value started exactly five minutes ago is left out.
                return
                    statDictionary[statEventName].Values.Where(
                        value => value.StartTime > timeService.UtcNow.Add(-timeSpan)).ToList();
            }
            finally
            {
                cacheLock.ExitReadLock();
            }
        }

        public IList<StatValue> GetRecentStatEventValues(IList<StatValue> values, TimeSpan timeSpan)
        {
            cacheLock.EnterReadLock();
            try
            {
                return
                    values.Where(
                        value => value.StartTime > timeService.UtcNow.Add(-timeSpan)).ToList();
            }
            finally
            {
                cacheLock.ExitReadLock();
            }
        }

        public IList<StatValue> GetEndedStatEventValues(StatEvent.Name name)
        {

            cacheLock.EnterReadLock();
            try
            {

                // A value counts as ended when EndtTime is not before StartTime, so values never
                // passed to MarkEndEvent are left out.
                return statDictionary[name].Values.Where(value => !value.IsStatEventOngoing()).ToList();
            }
            finally
            {
                cacheLock.ExitReadLock();
            }
        }


        private long AvgSpanTimeInTicks(IList<StatValue> values)
        {
            int numberOfValues = values.Count();
            long sumOfValues = values.Sum(value => value.GetTimeSpan().Ticks);
            return numberOfValues != 0 ? sumOfValues / numberOfValues : 0;
        }



        private IList<StatValue> GetContinuelEvents(IList<StatValue> values)
        {
            // Looks up each value's type in StatEvent's table, so every name must have an entry
            // there.
            return values.Where(value => StatEvent.eventToTypeDictionary[value.EventName] == StatEvent.Type.Continuel).ToList();
        }
       

        private bool IsEventExist(StatEvent.Name statEventName)
        {
            return statDictionary.ContainsKey(statEventName);
        }
    }
}
