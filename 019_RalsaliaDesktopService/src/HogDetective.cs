/*
 * Samples a configured set of performance counters on a background thread and logs the readings as
 * one object. Category and counter names come from the SnoozePerformanceCounters setting. Each
 * counter, for every instance of its category, is read once, then again after a one-second sleep,
 * and only the second readings are kept. A request made while the static slot is non-null starts
 * nothing, and the slot is cleared once a run's Go returns.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.ServiceProcess;

using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using static Ralsalia.Desktop.Common.EventCodes;

namespace Ralsalia.Desktop.Service
{
    public class HogDetective
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(HogDetective));
        
        /// <summary>
        /// Holds the thread of the run in progress, or null. It is set in
        /// CreatePerformanceCapsuleInBackground and reset after Go returns.
        /// </summary>
        public static Object currentHogDetective = null;

        public static void CreatePerformanceCapsuleInBackground()
        {
            var newSpy = T.Self.CreateThread(CreatePerformanceCapsule);
            // The new thread is stored only if the slot was null. Otherwise the existing run wins
            // and the new thread is never started.
            Object currentSpy = T.Self.CompareExchange(ref currentHogDetective, newSpy, null);
            if (currentSpy != null)
            {
                return;
            }
            newSpy.Start();
        }

        public static void CreatePerformanceCapsule()
        {
            new HogDetective().Go();
            currentHogDetective = null;
        }

        /// <summary>
        /// Maps each category name to the counter names configured for it, in configuration order,
        /// with duplicates kept.
        /// </summary>
        private Dictionary<string, List<string>> categoriesToCounters = new Dictionary<string, List<string>>();
        private List<PerformanceCounterValue> collectedValues = new List<PerformanceCounterValue>();
        /// <summary>
        /// Counters that were created and primed in ResetCounters; only these are read after the
        /// sleep.
        /// </summary>
        private List<IPerformanceCounter> counters = new List<IPerformanceCounter>();

        private HogDetective()
        {
            ReadCategoriesAndCounters();
        }

        private void Go()
        {
            foreach (var category in categoriesToCounters.Keys)
            {
                ResetCounters(category, categoriesToCounters[category]);
            }

            T.Self.Sleep(1000); // wait for a second
            
            CollectCounterValues();

            T.Self.LogObject(typeof(HogDetective).Name, collectedValues.ToArray(), "PerformanceCounters");
        }

        private void ResetCounters(string categoryName, List<string> counters)
        {
            var instances = SafeGetInstances(categoryName);
            if (instances == null)
                return;

            // A category with no instance names gets one counter per name, with the empty instance
            // name. By contrast, instances _Total and 0 with two counter names give four counters.
            if (instances.Length == 0)
                instances = new string[]{""};

            foreach (var counter in counters)
            {
                ResetCounter(categoryName, instances, counter);
            }
        }

        private void ResetCounter(string categoryName, string[] instances, string counterName)
        {
            foreach (var instance in instances)
            {
                SafeResetCounter(categoryName, counterName, instance);
            }
        }

        private string[] SafeGetInstances(string categoryName)
        {
            try
            {
                var category = T.Self.CreatePerformanceCounterCategory(categoryName);
                return category.GetInstanceNames();
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to get instance names for category {0}, exception {1}", categoryName, e.Message);
                return null;
            }
        }

        private void SafeResetCounter(string categoryName, string counterName, string processInstanceName)
        {
            try
            {
                var counter = T.Self.CreatePerformanceCounter(categoryName, counterName, processInstanceName);
                // This first reading is discarded. A counter that fails here is logged and left
                // out of the later reading.
                counter.NextValue();
                counters.Add(counter);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to reset counter. category {0}, counter {1}, instance {2}, exception {3}", categoryName, 
                                  counterName, processInstanceName, e.Message);
            }
        }

        private void CollectCounterValues()
        {
            foreach (var counter in counters)
            {
                SafeCollectCounterValue(counter);
            }
        }

        private void SafeCollectCounterValue(IPerformanceCounter counter)
        {
            try
            {
                PerformanceCounterValue value = new PerformanceCounterValue();

                value.CategoryName = counter.CategoryName;
                value.CounterName = counter.CounterName;
                value.InstanceName = counter.InstanceName;
                // A failure logs a warning and leaves this counter out of the logged array; the
                // other counters are still collected.
                value.Value = counter.NextValue();

                collectedValues.Add(value);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to get next counter value. category {0}, counter {1}, instance {2}, exception {3}",
                                  counter.CategoryName,
                                  counter.CounterName, counter.InstanceName, e.Message);
            }
        }

        /// <summary>
        /// Example: "A, x; A, y; B, z" gives category A with counters x and y, and category B with
        /// z. Names are trimmed.
        /// </summary>
        private void ReadCategoriesAndCounters()
        {
            var namePair = T.Self.GetConfiguration().GetConfigString("SnoozePerformanceCounters");
            var categoryCounterPairs = namePair.Split(';');

            foreach (var pair in categoryCounterPairs)
            {
                ParseCategoryCounterPair(pair);
            }
        }

        private void ParseCategoryCounterPair(string pair)
        {
            string category, counter;
            if (!SafeSplitPair(pair, out category, out counter))
            {
                return;
            }

            if (!categoriesToCounters.ContainsKey(category))
            {
                categoriesToCounters[category] = new List<string>();
            }

            categoriesToCounters[category].Add(counter);
        }

        /// <summary>
        /// An entry without a comma makes split[1] throw and is skipped; this includes the empty
        /// segment after a trailing semicolon. Fields after a second comma are ignored.
        /// </summary>
        private bool SafeSplitPair(string pair, out string category, out string counter)
        {
            try
            {
                var split = pair.Split(',');
                category = split[0].Trim();
                counter = split[1].Trim();
            }
            catch (Exception)
            {
                category = null;
                counter = null;
                return false;
            }

            return true;
        }
    }
}
