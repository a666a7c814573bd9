/*
 * Keeps named statistic counters in one process-wide instance per counter-name type. Each counter
 * holds a running total, a sample count and optional per-context totals. Adds take an upgradeable
 * read lock, create a counter on first use under the write lock, and then publish the raw value to
 * subscribers of that counter outside the counter lock. LogAll writes every counter with the
 * change since its previous log call, either on demand or from a timer started by ScheduleLog.
 * Resets remove counters under the write lock, so later reads return 0 until the next add
 * recreates them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;

namespace Ralsalia.Common.Stat
{
	public class StatManager<TCounterNames> : ICounterPublisher<TCounterNames>
    {
		#region CounterEntry class

		/// <summary>
		/// One counter's state. The total and sample count change through Interlocked, so adds
		/// under a shared outer lock do not lose updates. Context totals are kept in their own
		/// dictionary keyed by a caller-chosen long.
		/// </summary>
		private sealed class CounterEntry
		{
			public long TotalValue { get { return totalValue; } }
			public long NumSamples { get { return numSamples; } }

			public CounterEntry(long initialValue, long initialSamples)
			{
				totalValue = initialValue;
				numSamples = initialSamples;
				contextValues = new DataStructures.SyncDictionary<long, long>();
			}

			public long GetByContext(long context)
			{
				long ret;
				// An unseen context reads as 0, so the first AddByContext for a context starts
				// from the added value.
				return contextValues.TryGetValue(context, out ret) ? ret : 0;
			}

			public void Add(long value, long samples)
			{
				Interlocked.Add(ref totalValue, value);
				Interlocked.Add(ref numSamples, samples);
			}

			public void AddByContext(long context, long value)
			{
				// The lock makes the read-add-write a single step. Without it, two threads adding
				// to the same context could both read the old value and one add would be lost.
				lock (contextValues)
				{
					contextValues[context] = GetByContext(context) + value;
				}
			}
			
			public void ResetByContext(long context)
			{
				contextValues.Remove(context);
			}
			
			public void LogAll(ILogger aLogger, long? totalValueDelta, long? numSamplesDelta)
			{
				aLogger.InfoFormat("      Total={0}, Delta={1}",
					StringUtils.FormatNumber(TotalValue), totalValueDelta.HasValue ? StringUtils.FormatNumber(totalValueDelta.Value) : string.Empty);
				// When the total equals the sample count, as with a counter changed only by
				// Increment, the sample and average lines would add nothing and are skipped. For
				// example, a total of 500 over 5 samples logs Samples=5 and Average=100.00.
				if (TotalValue != NumSamples)
				{
					aLogger.InfoFormat("      Samples={0}, Delta={1}",
						StringUtils.FormatNumber(NumSamples), numSamplesDelta.HasValue ? StringUtils.FormatNumber(numSamplesDelta.Value) : string.Empty);
					if (TotalValue != 0L)
						aLogger.InfoFormat("      Average={0:F2}", StringUtils.FormatNumber(GetRatio(TotalValue, NumSamples), 2));
				}

				// The per-context listing is only built when trace logging is on. A failure on one
				// entry is ignored so the rest still print.
				if (aLogger.isTraceEnabled)
				{
					lock (contextValues)
					{
					    foreach (var pair in contextValues)
					    {
					        try
					        {
					            aLogger.TraceFormat("      context={0}, value={1}",
					                                pair.Key, StringUtils.FormatNumber(pair.Value));
					        }
					        catch
					        {}
					    }
					}
				}
			}

			private long totalValue;
			private long numSamples;
			private readonly DataStructures.SyncDictionary<long, long> contextValues;
		}

		#endregion
        
		/// <summary>
		/// Private so that the static Instance is the only object of each closed type.
		/// </summary>
		private StatManager()
        {
			counterTable = new Dictionary<TCounterNames, CounterEntry>();
		    lastTotalValues = new Dictionary<TCounterNames, long>();
		    lastNumSamples = new Dictionary<TCounterNames, long>();
            rwLock = new ReaderWriterLockSlim();
			subscriberTable = new Dictionary<TCounterNames, IList<ICounterSubscriber<TCounterNames>>>();
			subscriberLock = new ReaderWriterLockSlim();
        }

		public static StatManager<TCounterNames> Instance
        {
            get { return instance; }
        }

		#region ChannelStatManager interface

		/// <summary>
		/// Only the first call with a positive period creates the timer. Later calls keep the
		/// original logger and period, and a period of 0 or less is ignored.
		/// </summary>
		public void ScheduleLog(ILogger aLogger, int period)
		{
			if (period <= 0) return;

			lock (globalTimerLock)
			{
				if (timer == null)
					timer = new Timer((state) => LogAll(aLogger), null, period, period);
			}
		}

		/// <summary>
		/// DateTime ticks are 100 ns, so 10 ticks make one microsecond.
		/// </summary>
		private const int TicksInMicroSec = 10;
		/// <summary>
		/// Values seen at the previous LogAll, used to compute the deltas it prints. Reset does not
		/// clear them.
		/// </summary>
		private readonly IDictionary<TCounterNames, long> lastTotalValues;
        private readonly IDictionary<TCounterNames, long> lastNumSamples;

        private readonly IDictionary<TCounterNames, CounterEntry> counterTable;
        private readonly ReaderWriterLockSlim rwLock;

		private readonly IDictionary<TCounterNames, IList<ICounterSubscriber<TCounterNames>>> subscriberTable;
		private readonly ReaderWriterLockSlim subscriberLock;

		#endregion 

		public void Add(TCounterNames counter, long value)
		{
			AddBatch(counter, value, 1);
		}

		public void AddBatch(TCounterNames counter, long value, long samples)
		{
			// The upgradeable lock lets AddValueToGlobalCounter move to the write lock when it has
			// to create the counter. Only one thread can hold it at a time, so adds do not overlap
			// each other but still run alongside plain readers.
			rwLock.EnterUpgradeableReadLock();
			try
			{
				AddValueToGlobalCounter(counter, value, samples);
			}
			finally
			{
				rwLock.ExitUpgradeableReadLock();
			}

			// Subscribers get the added value, not the new total, and are called after the counter
			// lock is released.
			Publish(counter, value);
		}

		public void AddByContext(TCounterNames counter, long context, long value)
		{
			rwLock.EnterUpgradeableReadLock();
			try
			{
				// Each context add also counts as one sample of the counter's total.
				AddValueToGlobalCounter(counter, value, 1);
                
				// The entry is sure to exist here, because AddValueToGlobalCounter has just
				// created it if needed, and Reset needs the write lock, which cannot be taken
				// while the upgradeable lock is held.
				counterTable[counter].AddByContext(context, value);
			}
			finally
			{
				rwLock.ExitUpgradeableReadLock();
			}

			Publish(counter, value);
		}

		public void Subtract(TCounterNames counter, long value)
		{
			// A subtraction is stored as a negative add and counts as one sample, so Decrement
			// also raises NumSamples.
			Add(counter, -value);
		}

		public void SubtractByContext(TCounterNames counter, long context, long value)
		{
			AddByContext(counter, context, -value);
		}

		public void Increment(TCounterNames counter)
		{
			Add(counter, 1L);
		}

		public void IncrementByContext(TCounterNames counter, long context)
		{
			AddByContext(counter, context, 1L);
		}

		public void Decrement(TCounterNames counter)
		{
			Subtract(counter, 1L);
		}

		public void DecrementByContext(TCounterNames counter, long context)
		{
			SubtractByContext(counter, context, 1L);
		}

		public long Get(TCounterNames counter)
		{
			rwLock.EnterReadLock();
			try
			{
				CounterEntry entry;
				// An unknown or reset counter reads as 0.
				return counterTable.TryGetValue(counter, out entry) ? entry.TotalValue : 0;
			}
			finally
			{
				rwLock.ExitReadLock();
			}
		}

        public void LogAll(ILogger aLogger)
        {
            rwLock.EnterReadLock();
            try
            {
				aLogger.InfoFormat("----------------------------------------");
				
				int maxAvailableWorkThreads;
				int maxavailableIOThreads;
                // The thread-pool availability is printed alongside the counters on each call.
                ThreadPool.GetAvailableThreads(out maxAvailableWorkThreads, out maxavailableIOThreads);
                aLogger.InfoFormat("Available worker-threads: {0}, available async-I/O-threads: {1}", 
                    maxAvailableWorkThreads, maxavailableIOThreads);
                
				aLogger.InfoFormat("Logging statistics:");
				
                foreach (var e in counterTable)
				{
					try
                    {
                        // Each call advances the stored last values, so deltas are measured
                        // between consecutive LogAll calls, whether made by the timer or by hand.
                        var totalDelta = GetDelta(lastTotalValues, e.Key, e.Value.TotalValue);
                        var samplesDelta = GetDelta(lastNumSamples, e.Key, e.Value.NumSamples);
                        
                        aLogger.InfoFormat("   Counter-name: {0}", e.Key);
                        e.Value.LogAll(aLogger, totalDelta, samplesDelta);
                    }
					catch { }
				}
            }
            finally
            {
                rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Returns null the first time a counter is seen, so its first log line shows an empty
        /// delta. For example, with a stored 40 and a current 55, it returns 15 and stores 55.
        /// </summary>
        private static long? GetDelta(IDictionary<TCounterNames, long> lastValues, TCounterNames counterName, long value)
        {
            var newValue = value;
            if (!lastValues.ContainsKey(counterName))
            {
                lastValues.Add(counterName, newValue);
                return null;
            }

            var deltaValue = newValue - lastValues[counterName];
            lastValues[counterName] = newValue;
            return deltaValue;
        }

		public long GetNumSamples(TCounterNames counter)
		{
			rwLock.EnterReadLock();
			try
			{
				CounterEntry entry;
				return counterTable.TryGetValue(counter, out entry) ? entry.NumSamples : 0;
			}
			finally
			{
				rwLock.ExitReadLock();
			}
		}

		public long GetByContext(TCounterNames counter, long context)
		{
			rwLock.EnterReadLock();
			try
			{
				CounterEntry contextCounters;
				return counterTable.TryGetValue(counter, out contextCounters) ? contextCounters.GetByContext(context) : 0;
			}
			finally
			{
				rwLock.ExitReadLock();
			}
		}

		public void Reset(TCounterNames counter)
		{
			rwLock.EnterWriteLock();
			try
			{
				// Removes the total, samples and all context values together.
				counterTable.Remove(counter);
			}
			finally
			{
				rwLock.ExitWriteLock();
			}
		}

		public void ResetByContext(TCounterNames counter, long context)
		{
			rwLock.EnterWriteLock();
			try
			{
				CounterEntry contextCounters;
				if (counterTable.TryGetValue(counter, out contextCounters))
					contextCounters.ResetByContext(context);
			}
			finally
			{
				rwLock.ExitWriteLock();
			}
		}

		public void ResetAll()
		{
			rwLock.EnterWriteLock();
			try
			{
				counterTable.Clear();
			}
			finally
			{
				rwLock.ExitWriteLock();
			}
		}
        
        /// <summary>
        /// Off by default, so the AddTimeSample calls do nothing until a caller turns this on.
        /// </summary>
        public bool EnableTimeSampling { private get; set; }

        public void AddTimeSample(TCounterNames counter, DateTime startTime)
        {
            if (!EnableTimeSampling)
            	return;
        	
            var delta = (DateTime.Now - startTime).Ticks;
            // The elapsed time is recorded in microseconds, and anything under one microsecond is
            // recorded as 1. For example, 25 ticks record 2.
            Add(counter, delta < TicksInMicroSec ? 1L : delta/TicksInMicroSec);
        }

        public void AddTimeSample(TCounterNames counter, long ticks)
        {
            if (!EnableTimeSampling)
            	return;
        	
            Add(counter, ticks < TicksInMicroSec ? 1L : ticks / TicksInMicroSec);
        }

        public static double GetRatio(long v1, long v2)
        {
            // A zero divisor yields a ratio of 1.
            if (v2 == 0)
				return 1d;

			return (double)v1 / (double)v2;
        }

        /// <summary>
        /// Gets the percentage from a given ratio. Rounded up to five decimal places.
        /// </summary>
        /// <param name="v1">The devidend.</param>
        /// <param name="v2">The divider.</param>
        /// <returns>The percentage from a given ratio. Rounded up to five decimal places.</returns>
        public static double GetRoundedPercentage(long v1, long v2)
        {
            // For example, 1 and 3 give a ratio of 0.33333, which becomes about 33.333.
            return Math.Round(GetRatio(v1, v2), 5) * 100;
        }

        private void AddValueToGlobalCounter(TCounterNames counter, long value, long samples)
        {
            CounterEntry entry;
            // This first lookup runs under the caller's upgradeable read lock, so an existing
            // counter is updated without blocking readers.
            if (counterTable.TryGetValue(counter, out entry))
            {
                entry.Add(value, samples);
                return;
            }

            rwLock.EnterWriteLock();
            try
            {
                //Ensure no other thread has created the counter meanwhile.
                if (!counterTable.TryGetValue(counter, out entry))
                {
                    var newContextTable = new CounterEntry(value, samples);
                    counterTable.Add(counter, newContextTable);
                }
                else
                {
                    entry.Add(value, samples);
                }
            }
            finally
            {
                rwLock.ExitWriteLock();
            }
        }
        
		#region ICounterPublisher Members
        
		private void Publish(TCounterNames counter, long value)
		{
			subscriberLock.EnterReadLock();
			try
			{
				IList<ICounterSubscriber<TCounterNames>> counterSubscribers;
				if (!subscriberTable.TryGetValue(counter, out counterSubscribers))
				{
					return;
				}

				foreach (var subscriber in counterSubscribers)
				{
					try
					{
						subscriber.UpdateCounter(counter, value);
					}
					catch (Exception ex)
					{
						// Exceptions judged fatal by ExceptionUtils.IsExceptionFatal propagate to
						// the adding caller. Any other exception is logged, and the remaining
						// subscribers are still called.
						if (ExceptionUtils.IsExceptionFatal(ex))
						{
							throw;
						}

						logger.WarnFormat(String.Format("Failed to update counter '{0}' with value '{1}'",
														counter, value), ex);
					}
				}
			}
			finally
			{
				subscriberLock.ExitReadLock();
			}
		}

		public void Subscribe(TCounterNames counter, ICounterSubscriber<TCounterNames> subscriber)
		{
			subscriberLock.EnterWriteLock();
			try
			{

				IList<ICounterSubscriber<TCounterNames>> counterSubscribers;
				if (!subscriberTable.TryGetValue(counter, out counterSubscribers))
				{
					counterSubscribers = new List<ICounterSubscriber<TCounterNames>>();
					subscriberTable.Add(counter, counterSubscribers);
				}

				// The same subscriber can be added twice and is then called twice per update.
				counterSubscribers.Add(subscriber);
			}
			finally
			{
				subscriberLock.ExitWriteLock();
			}
		}

		public void Unsubscribe(TCounterNames counter, ICounterSubscriber<TCounterNames> subscriber)
		{
			subscriberLock.EnterWriteLock();
			try
			{
				IList<ICounterSubscriber<TCounterNames>> counterSubscribers;
				if (!subscriberTable.TryGetValue(counter, out counterSubscribers))
				{
					return;
				}

				// Removes one occurrence. The list stays in the table even when it becomes empty.
				counterSubscribers.Remove(subscriber);
			}
			finally
			{
				subscriberLock.ExitWriteLock();
			}
		}

		public void UnsubscribeAll()
		{
			subscriberLock.EnterWriteLock();
			try
			{
				subscriberTable.Clear();
			}
			finally
			{
				subscriberLock.ExitWriteLock();
			}
		}


		#endregion
        
		#region Fields

        /// <summary>
        /// Created when the type is first used. Static fields are separate for each TCounterNames
        /// type, so each counter-name type has its own manager, timer lock and logger.
        /// </summary>
        private static readonly StatManager<TCounterNames> instance = new StatManager<TCounterNames>();
		private static readonly ILogger logger = LogFactory.GetLogger(typeof(StatManager<TCounterNames>));
		private static readonly object globalTimerLock = new object();
		private Timer timer;

		#endregion

    }
}
