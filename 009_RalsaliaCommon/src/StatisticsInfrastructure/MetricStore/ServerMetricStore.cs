/*
 * Regular server store: the common server metrics plus six sparse metrics for clients, CVD states,
 * transfers and failed uploads.
 */
namespace Ralsalia.Common.StatisticsInfrastructure.MetricStore
{
    public class ServerMetricStore : CommonServerMetricStore
    {

        public ServerMetricStore()
        {
            MetricDictionary[StatisticType.SparseStatistic].Add(MetricType.ServerConnectedClients);
            MetricDictionary[StatisticType.SparseStatistic].Add(MetricType.ServerCentralizingCVDs);
            MetricDictionary[StatisticType.SparseStatistic].Add(MetricType.ServerSteadyStateCVDs);
            MetricDictionary[StatisticType.SparseStatistic].Add(MetricType.ServerActiveUploads);
            MetricDictionary[StatisticType.SparseStatistic].Add(MetricType.ServerActiveDownloads);
            // MetricConfigStore gives this metric its own config, so it is zeroed on each
            // withdraw.
            MetricDictionary[StatisticType.SparseStatistic].Add(MetricType.ServerFailedUploadEvents);
        }
    }
}
