/*
 * Management volume store: the common volume metrics plus six sparse metrics for capacity, free
 * space and CVD counts.
 */
namespace Ralsalia.Common.StatisticsInfrastructure.MetricStore
{
    public class ManagementVolumeMetricStore : CommonVolumeMetricStore
    {
        public ManagementVolumeMetricStore()
        {
            // These Add calls rely on the SparseStatistic list already existing; the base
            // constructor runs first and creates it.
            MetricDictionary[StatisticType.SparseStatistic].Add(MetricType.VolumeCapacity);
            MetricDictionary[StatisticType.SparseStatistic].Add(MetricType.VolumeFreeSpace);
            MetricDictionary[StatisticType.SparseStatistic].Add(MetricType.VolumeFreeSpacePercent);
            MetricDictionary[StatisticType.SparseStatistic].Add(MetricType.VolumeActiveCVDs);
            MetricDictionary[StatisticType.SparseStatistic].Add(MetricType.VolumeCentralizingCVDs);
            MetricDictionary[StatisticType.SparseStatistic].Add(MetricType.VolumeSteadyStateCVDs);
        }
    }
}
