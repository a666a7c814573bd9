using System;
using Ralsalia.Common.Logger;
using Ralsalia.Common.StatisticsInfrastructure;
using Ralsalia.Common.StatisticsInfrastructure.MetricStore;

namespace Ralsalia.Server.Common.StatisticsInfrastructure
{
    /// <summary>
    /// Process-wide access to the server statistics framework, the server-side counterpart of
    /// ServiceStatisticInfrastructure. The Try methods never throw: before InitInfrastructure,
    /// after DisposeInfrastructure, or when the framework fails they return false.
    /// </summary>
    public static class CommonServerStatisticsInfrastructure
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(CommonServerStatisticsInfrastructure));

        private static ICommonServerStatisticsFramework framework;

        public static void InitInfrastructure(ICommonServerStatisticsFramework statisticsFramework)
        {
            framework = statisticsFramework;
        }

        public static void DisposeInfrastructure()
        {
            var old = framework;
            framework = null;
            if (old != null) old.Dispose();
        }

        public static bool TryChangeSparseStatistic(MetricType metric, double value)
        {
            return SafeTryAction(f => f.ChangeSparseStatistic(metric, value));
        }

        public static bool TryIncrementSparseStatistic(MetricType metric, double value = 1)
        {
            return SafeTryAction(f => f.IncrementSparseStatistic(metric, value));
        }

        public static bool TryChangeSparseStatisticAtVolume(MetricType metric, double value, long volumeId)
        {
            return SafeTryAction(f => f.ChangeSparseStatisticAtVolume(metric, value, volumeId));
        }

        public static bool TryIncrementSparseStatisticAtVolume(MetricType metric, double value, long volumeId)
        {
            return SafeTryAction(f => f.IncrementSparseStatisticAtVolume(metric, value, volumeId));
        }

        public static StatisticsCollectorWrapper CollectStatistics(int pageSize)
        {
            return Framework.CollectStatistics(pageSize);
        }

        public static StatisticsCollectorWrapper CollectStatistics(int pageSize, DateTime timeStamp)
        {
            return Framework.CollectStatistics(pageSize, timeStamp);
        }

        public static string PruneStatistics(DateTime timeStamp)
        {
            return Framework.PruneStatistics(timeStamp);
        }

        public static StatisticEntityMap GetEntities()
        {
            return Framework.CollectEntities();
        }

        private static ICommonServerStatisticsFramework Framework
        {
            get
            {
                var f = framework;
                if (f == null) throw new InvalidOperationException("Server statistics infrastructure is not initialized");
                return f;
            }
        }

        private static bool SafeTryAction(Action<ICommonServerStatisticsFramework> action)
        {
            try
            {
                var f = framework;
                if (f == null) return false;
                action(f);
                return true;
            }
            catch (Exception e)
            {
                logger.Verbose("Failed to add statistic", e);
                return false;
            }
        }
    }
}
