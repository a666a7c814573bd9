/*
 * Builds its own metric table directly on BaseMetricStore, with memory back-pressure as discrete
 * metrics and network throughput as sparse metrics.
 */
using System.Collections.Generic;

namespace Ralsalia.Common.StatisticsInfrastructure.MetricStore
{
    public class ServiceMetricStore : BaseMetricStore
    {
        public ServiceMetricStore()
        {
            MetricDictionary = new Dictionary<StatisticType, List<MetricType>>
            {
                {
                    StatisticType.DiscreteStatistic,
                    new List<MetricType>
                    {
                        MetricType.ServerBackpressureUsedMemory,
                        MetricType.ServerBackpressureAvailableMemory
                    }
                },
                {
                    StatisticType.TimeSpanStatistic,
                    new List<MetricType>()
                },
                {
                    StatisticType.SparseStatistic,
                    new List<MetricType>
                    {
                        MetricType.ServerNetworkReceiveThroughput,
                        MetricType.ServerNetworkSendThroughput
                    }
                }
            };
        }
    }
}
