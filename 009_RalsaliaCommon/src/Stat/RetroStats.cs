/*
 * Samples a fixed set of Windows performance counters for processor, memory and physical disk use.
 * The constructor builds a table mapping each counter key to PerformanceCounter constructor
 * arguments, creates a counter for each entry, and then takes one sample whose result is
 * discarded. SamplePerformnaceCounters returns a new key-to-value map on each call, with one
 * reading from every counter that was created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Ralsalia.Common.Logger;


namespace Ralsalia.Common.Stat
{
    public class RetroStats : IRetroStats
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(RetroStats));
        private Dictionary<PerformanceCounterNames, PerformanceCounter> perfNameToCounters;
        private Dictionary<PerformanceCounterNames, string[]> perfCounterNamesToCtorParams;


        public RetroStats()
        {
            InitalizeCounters();
            // Rate counters return 0 on their first NextValue, so this discarded sample gives
            // later calls an earlier reading to compare against.
            SamplePerformnaceCounters();
        }

        public Dictionary<PerformanceCounterNames, float> SamplePerformnaceCounters()
        {
            // Only counters that were created without error appear here, so a key from the table
            // may be missing from the result.
            return perfNameToCounters.ToDictionary(performanceCounter => performanceCounter.Key, performanceCounter => performanceCounter.Value.NextValue());
        }

        
        private void InitalizeCounters()
        {
            SetPerfCounterNamesToCtorParams();
            CreatePerformanceCounters();  
        }

        private void CreatePerformanceCounters()
        {
            perfNameToCounters = new Dictionary<PerformanceCounterNames, PerformanceCounter>(perfCounterNamesToCtorParams.Count);
            foreach (var perfCounterNameToCtorParams in perfCounterNamesToCtorParams)
            {
                try
                {
                    PerformanceCounter performanceCounter = perfCounterNameToCtorParams.Value.Length == 2 ?
                        new PerformanceCounter(perfCounterNameToCtorParams.Value[0], perfCounterNameToCtorParams.Value[1]) : //params: cateogry name, counter name
                        new PerformanceCounter(perfCounterNameToCtorParams.Value[0], perfCounterNameToCtorParams.Value[1], perfCounterNameToCtorParams.Value[2]); //params: cateogry name, counter name, instance name
                    perfNameToCounters.Add(perfCounterNameToCtorParams.Key, performanceCounter);
                }
                catch (Exception e) 
                {
                    // A counter that cannot be created is logged at Debug level and left out, and
                    // construction carries on with the remaining entries.
                    logger.Debug(string.Format("Failed to create PerformanceCounter. PerformanceCounterName: {0}, params: {1}", perfCounterNameToCtorParams.Key, string.Join(", ", perfCounterNameToCtorParams.Value)), e);
                }
            }
        }

        private void SetPerfCounterNamesToCtorParams()
        {
            // The current process name used as the instance is read once, when this table is
            // built.
            perfCounterNamesToCtorParams = new Dictionary<PerformanceCounterNames, string[]>  
            {
                { PerformanceCounterNames.AvgTotalCpu, new[]{"Processor", "% Processor Time", "_Total"} },
                { PerformanceCounterNames.AvgClientCpu, new[]{"Process", "% Processor Time", Process.GetCurrentProcess().ProcessName} },
                { PerformanceCounterNames.AvgFreeMem, new[]{"Memory", "% Committed Bytes In Use"} },
                { PerformanceCounterNames.AvgDiskIdleTime, new[]{"PhysicalDisk", "% Idle Time", "_Total"} },
                { PerformanceCounterNames.AvgDiskReadTime, new[]{"PhysicalDisk", "% Disk Read Time", "_Total"} },
                { PerformanceCounterNames.AvgDiskWriteTime, new[]{"PhysicalDisk", "% Disk Write Time", "_Total"} },
                { PerformanceCounterNames.AvgDiskQueueLength, new[]{"PhysicalDisk", "Avg. Disk Queue Length", "_Total"} } 
            }; 
        }
    }
}
