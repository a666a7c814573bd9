using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Events;

namespace Ralsalia.Server.Common.FileSystem.BatchingUnit
{
    /// <summary>
    /// Counts crashes of the local Mongo service (a crash is found as a lock file left behind).
    /// Too many crashes within the window (Sis2CrashThreshold crashes within Sis2CrashTimeSpan
    /// minutes, by default 3 within 60) raise an event.
    /// </summary>
    public class CrashMetric : IMongoMetric
    {
        private readonly IMongoMetricManager manager;

        public CrashMetric(IMongoMetricManager manager)
        {
            this.manager = manager;
        }

        /// <summary>
        /// Records one crash, now; the given sample is not used.
        /// </summary>
        public object TakeSample(object sample)
        {
            DateTime crashTime = DateTime.UtcNow;
            manager.ReportSample(typeof(CrashMetric), this, crashTime);
            return crashTime;
        }

        public EventData ThresholdReached(Queue<object> samples)
        {
            int threshold = ConfigEnvironment.GetConfigNumericInt(ConfigParameter.Sis2CrashThreshold, 3);
            var window = TimeSpan.FromMinutes(ConfigEnvironment.GetConfigNumericInt(ConfigParameter.Sis2CrashTimeSpan, 60));
            DateTime since = DateTime.UtcNow - window;
            while (samples.Count > 0 && (DateTime)samples.Peek() < since)
            {
                samples.Dequeue();
            }
            if (samples.Count < threshold)
            {
                return null;
            }
            return new EventData(EventSeverity.Critical, ServerEventMajorCode.MONGO_CONNECTION_PROBLEM_DETECTED,
                ServerEventMinorCode.MONGO_CRASH_THRESHOLD, samples.Count.ToString(), window.TotalMinutes.ToString());
        }
    }
}
