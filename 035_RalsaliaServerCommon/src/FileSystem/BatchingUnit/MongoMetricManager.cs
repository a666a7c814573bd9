using System;
using System.Collections.Generic;
using Ralsalia.Common.Logger;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.FileSystem.BatchingUnit
{
    /// <summary>
    /// Keeps the recent samples of each Mongo metric of this node. After each sample the metric
    /// judges its samples; when it returns an event, the event is reported, handed to
    /// OnThresholdReached, and the metric starts counting afresh.
    /// </summary>
    public class MongoMetricManager : IMongoMetricManager
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(MongoMetricManager));

        private readonly IDatabaseEnvironment environment;
        private readonly int serverId;
        private readonly Dictionary<Type, Queue<object>> samples = new Dictionary<Type, Queue<object>>();

        public MongoMetricManager(IDatabaseEnvironment environment, int serverId)
        {
            this.environment = environment;
            this.serverId = serverId;
        }

        public OnThresholdReached OnThresholdReached { get; set; }

        public void ReportSample(Type metricType, IMongoMetric callerMetric, object sample)
        {
            EventData eventData;
            lock (samples)
            {
                Queue<object> queue;
                if (!samples.TryGetValue(metricType, out queue))
                {
                    samples[metricType] = queue = new Queue<object>();
                }
                queue.Enqueue(sample);
                eventData = callerMetric.ThresholdReached(queue);
                if (eventData != null)
                {
                    queue.Clear();
                }
            }
            if (eventData == null)
            {
                return;
            }
            logger.WarnFormat("Mongo metric {0} crossed its threshold on server {1}", metricType.Name, serverId);
            if (environment != null)
            {
                environment.EventLogger.ReportAndLogEvent(eventData.Severity, eventData.MajorCode, eventData.MinorCode, eventData.Parameters);
            }
            OnThresholdReached handler = OnThresholdReached;
            if (handler != null)
            {
                handler(eventData);
            }
        }

        public void Reset()
        {
            lock (samples)
            {
                samples.Clear();
            }
        }
    }
}
