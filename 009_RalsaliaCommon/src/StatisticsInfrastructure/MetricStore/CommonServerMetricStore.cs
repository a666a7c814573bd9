/*
 * Fills the metric dictionary with the server metrics shared by the management and server stores,
 * one list per statistic type. Derived constructors run after this one and append to these lists.
 */
using System.Collections.Generic;

namespace Ralsalia.Common.StatisticsInfrastructure.MetricStore
{
    public abstract class CommonServerMetricStore : BaseMetricStore
    {
        protected CommonServerMetricStore()
        {
            // A new dictionary and new lists are built for each instance, so metrics added by one
            // derived store never reach another.
            MetricDictionary = new Dictionary<StatisticType, List<MetricType>>
            {
                {
                    StatisticType.DiscreteStatistic,
                    new List<MetricType>
                    {
                        MetricType.ServerDbLatency
                    }
                },
                {
                    StatisticType.TimeSpanStatistic,
                    new List<MetricType>
                    {
                        MetricType.ServerDbThrottling
                    }
                },
                {
                    StatisticType.SparseStatistic,
                    new List<MetricType>
                    {
                        MetricType.ServerMemoryTotal,
                        MetricType.ServerUptime,
                        MetricType.ServerCpuUsage,
                        MetricType.ServerMemoryUsage,
                        MetricType.ServerMemoryPercent
                    }
                }
            };
        }
    }
}
