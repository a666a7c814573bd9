/*
 * Server volume store: adds one metric to each statistic type on top of the common volume lists,
 * including the two per-second throughput metrics.
 */
namespace Ralsalia.Common.StatisticsInfrastructure.MetricStore
{
    public class ServerVolumeMetricStore : CommonVolumeMetricStore
    {
        public ServerVolumeMetricStore()
        {
            MetricDictionary[StatisticType.DiscreteStatistic].Add(MetricType.VolumeStorageLatency);
            MetricDictionary[StatisticType.TimeSpanStatistic].Add(MetricType.VolumeStorageThrottling);
            MetricDictionary[StatisticType.SparseStatistic].Add(MetricType.VolumeReadThroughput);
            MetricDictionary[StatisticType.SparseStatistic].Add(MetricType.VolumeWriteThroughput);
        }
    }
}
