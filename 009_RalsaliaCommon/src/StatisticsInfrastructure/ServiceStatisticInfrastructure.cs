/*
 * Static entry point through which the service records statistics without holding a store itself.
 * InitInfrastructure builds one StatisticStore, and every Try method forwards to it through
 * SafeTryAction, which turns a missing initialization or any exception into a false return.
 * DisposeInfrastracture drops the store, and Try calls then return false until InitInfrastructure
 * runs again.
 */
using System;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Logger;
using Ralsalia.Common.StatisticsInfrastructure.MetricStore;
using Ralsalia.Common.StatisticsInfrastructure.Persistency;
using Ralsalia.Common.Time;

namespace Ralsalia.Common.StatisticsInfrastructure
{
    public static class ServiceStatisticInfrastructure
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ServiceStatisticInfrastructure));

        /// <summary>
        /// Null until InitInfrastructure runs, and null again after DisposeInfrastracture.
        /// </summary>
        private static IStatisticStore StatisticStore;
        public static bool isInitialized = false;


        public static void InitInfrastructure()
        {
            // Repeated calls keep the existing store and its buffered data.
            if (isInitialized) return;
            var metricStore = new ServiceMetricStore();
            // The buffer size limit is read from config, with 1000 passed as the default.
            var limit = ConfigEnvironment.GetConfigNumericInt("statisticsInfrastructureBufferSizeLimit", 1000);
            StatisticStore = new StatisticStore(new RealTimeService(), null, new MetricConfigStore(), metricStore, 0, 0, limit);
            isInitialized = true;
        }

        public static bool TryAddTimeSpanStart(MetricType metric)
        {
            return SafeTryAction(()=> StatisticStore.AddTimespanStatisticStart(metric));
        }

        public static bool TryAddTimeSpanEnd(MetricType metric)
        {
            return SafeTryAction(()=> StatisticStore.AddTimespanStatisticEnd(metric));
        }

        public static bool TryAddDiscreteStatistic(MetricType metric, double value)
        {
            return SafeTryAction(()=> StatisticStore.AddDiscreteStatistic(metric, value));
        }

        public static bool TryChangeSparseStatistic(MetricType metric, double value)
        {
            return SafeTryAction(()=> StatisticStore.ChangeSparseStatistic(metric, value));
        }

        public static bool TryIncrementSparseStatistic(MetricType metric, double value)
        {
            return SafeTryAction(()=> StatisticStore.IncrementSparseStatistic(metric, value));

        }

        public static IStatisticStore GetStatisticStore()
        {
            return StatisticStore;
        }


        /// <summary>
        /// The flag is checked inside the try, so a call made before initialization returns false
        /// instead of using the null store.
        /// </summary>
        private static bool SafeTryAction(Action action)
        {
            try
            {
                if (!isInitialized) return false;
                action.Invoke();
                return true;
            }
            catch (Exception e)
            {
                // Failures are logged only at verbose level and never reach the caller.
                logger.Verbose("Failed to add statistic", e);
                return false;
            }
        }

        public static void DisposeInfrastracture()
        {
            isInitialized = false;
            StatisticStore = null;
        }
    }
}
