using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.StatisticsInfrastructure.MetricStore;
using Ralsalia.Common.Time;

namespace Ralsalia.Common.StatisticsInfrastructure.Persistency
{
    /// <summary>
    /// Keeps one statistic for each metric the metric store lists, collects what they gather on
    /// each withdraw into a buffer, and hands the buffer to the DAL when it is flushed or reaches
    /// its size limit. Without a DAL a flush drops the buffer. Not thread-safe.
    /// </summary>
    public class StatisticStore : IStatisticStore
    {
        private readonly ITimeService timeService;
        private readonly IStatisticDAL dal;
        private readonly IMetricConfigStore configStore;
        private readonly long perspectiveId;
        private readonly long entityId;
        private readonly int bufferSizeLimit;
        private readonly List<IStatisticInfo> buffer = new List<IStatisticInfo>();

        public StatisticStore(ITimeService timeService, IStatisticDAL dal, IMetricConfigStore configStore,
                              IMetricStore metricStore, long perspectiveId, long entityId, int bufferSizeLimit)
        {
            this.timeService = timeService;
            this.dal = dal;
            this.configStore = configStore;
            this.perspectiveId = perspectiveId;
            this.entityId = entityId;
            this.bufferSizeLimit = bufferSizeLimit;

            DateTime now = timeService.UtcNow;
            TimeSpanStatistics = metricStore.GetValidMetrics(StatisticType.TimeSpanStatistic)
                .ToDictionary(m => m, m => (IStatistic)new TimeSpanStatistic(m, now));
            DiscreteStatistics = metricStore.GetValidMetrics(StatisticType.DiscreteStatistic)
                .ToDictionary(m => m, m => (IStatistic)new DiscreteStatistic(m, now));
            SparseStatistics = metricStore.GetValidMetrics(StatisticType.SparseStatistic)
                .ToDictionary(m => m, m => (IStatistic)new SparseStatistic(m, configStore.GetMetricInfo(m), now));
        }

        public long EntityId
        {
            get { return entityId; }
        }

        public Dictionary<MetricType, IStatistic> TimeSpanStatistics { get; private set; }
        public Dictionary<MetricType, IStatistic> DiscreteStatistics { get; private set; }
        public Dictionary<MetricType, IStatistic> SparseStatistics { get; private set; }

        public void WithdrawStatistics()
        {
            WithdrawStatistics(this);
        }

        /// <summary>
        /// The samples go to the recipient's buffer, tagged with this store's entity; this store's
        /// statistics start a new interval.
        /// </summary>
        public void WithdrawStatistics(IStatisticStore statisticStore)
        {
            var recipient = (StatisticStore)statisticStore;
            DateTime now = timeService.UtcNow;
            foreach (var statistics in new[] { TimeSpanStatistics, DiscreteStatistics, SparseStatistics })
            {
                foreach (var pair in statistics)
                {
                    // A metric withdraws no more often than its configured interval, in seconds.
                    int interval = configStore.GetMetricInfo(pair.Key).WithdrawInterval;
                    if (!pair.Value.HasContent() || (now - pair.Value.GetLastWithdrawTime()).TotalSeconds < interval)
                    {
                        continue;
                    }
                    IStatisticInfo info = pair.Value.WithdrawStatisticInfo(now);
                    info.PerspectiveId = perspectiveId;
                    info.EntityId = entityId;
                    recipient.AddToBuffer(info);
                }
            }
        }

        public void FlushStatisticsBuffer()
        {
            if (dal != null && buffer.Count > 0)
            {
                dal.ProcessStatistics(buffer.ToList());
            }
            buffer.Clear();
        }

        public void AddTimespanStatisticStart(MetricType timeSpanMetric)
        {
            ((TimeSpanStatistic)TimeSpanStatistics[timeSpanMetric]).Start(timeService.UtcNow);
        }

        public void AddTimespanStatisticEnd(MetricType timeSpanMetric)
        {
            ((TimeSpanStatistic)TimeSpanStatistics[timeSpanMetric]).End(timeService.UtcNow);
        }

        public void AddDiscreteStatistic(MetricType discreteMetric, double value)
        {
            ((DiscreteStatistic)DiscreteStatistics[discreteMetric]).Add(value);
        }

        public void ChangeSparseStatistic(MetricType sparseMetric, double value)
        {
            ((SparseStatistic)SparseStatistics[sparseMetric]).Change(value);
        }

        public void IncrementSparseStatistic(MetricType sparseMetric, double value)
        {
            ((SparseStatistic)SparseStatistics[sparseMetric]).Increment(value);
        }

        private void AddToBuffer(IStatisticInfo info)
        {
            buffer.Add(info);
            if (buffer.Count >= bufferSizeLimit)
            {
                FlushStatisticsBuffer();
            }
        }
    }
}
