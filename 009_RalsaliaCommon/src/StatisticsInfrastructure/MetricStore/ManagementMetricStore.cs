/*
 * Management server store: the common server metrics plus two sparse counts, appended after the
 * base constructor has built the lists.
 */
namespace Ralsalia.Common.StatisticsInfrastructure.MetricStore
{
    public class ManagementMetricStore : CommonServerMetricStore
    {

        public ManagementMetricStore()
        {
            MetricDictionary[StatisticType.SparseStatistic].Add(MetricType.TotalActiveCVDs);
            MetricDictionary[StatisticType.SparseStatistic].Add(MetricType.TotalUnprotectedCVDs);
        }
    }

}
