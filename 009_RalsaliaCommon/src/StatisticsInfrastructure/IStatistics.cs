/*
 * Declares the statistics pipeline. IStatisticsFramework takes timespan, discrete and sparse
 * updates for a MetricType. IStatisticStore keeps IStatistic objects per MetricType in one
 * dictionary per kind. On withdrawal each IStatistic yields an IStatisticInfo, and IStatisticDAL
 * processes lists of these. The framework's two timer tick methods mirror the store's
 * WithdrawStatistics and FlushStatisticsBuffer.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.StatisticsInfrastructure.MetricStore;

namespace Ralsalia.Common.StatisticsInfrastructure
{
    #region IStatisticInfo
    public interface IStatisticInfo
    {
        long PerspectiveId { get; set; }
        long EntityId { get; set; }
        DateTime TimeStamp { get; set; }
        MetricType Metric { get; set; }
        StatisticType StatisticType { get; set; }
        /// <summary>
        /// Produces the value as text for SQL, separate from the typed id, time and metric fields
        /// above.
        /// </summary>
        string GetSqlValue();
    }
    #endregion

    public interface IStatistic
    {
        /// <summary>
        /// Takes the current time from the caller instead of reading a clock itself.
        /// </summary>
        IStatisticInfo WithdrawStatisticInfo(DateTime currentTime);
        DateTime GetLastWithdrawTime();
        bool HasContent();
    }

    #region IStatisticsDAL
    public interface IStatisticDAL : IDisposable
    {
        void ProcessStatistics(IList<IStatisticInfo> statisticInfos);
    }
    #endregion

    #region IStatisticStore
    // Thread-unsafe
    public interface IStatisticStore
    {
        void WithdrawStatistics();
        void WithdrawStatistics(IStatisticStore statisticStore); // recipient to wthdraw, old object is active for newer data
        void FlushStatisticsBuffer();

        /// <summary>
        /// Paired with AddTimespanStatisticEnd for the same metric; a start without a matching end
        /// gives the pair nothing to close.
        /// </summary>
        void AddTimespanStatisticStart(MetricType timeSpanMetric);
        void AddTimespanStatisticEnd(MetricType timeSpanMetric);
        void AddDiscreteStatistic(MetricType discreteMetric, double value);

        void ChangeSparseStatistic(MetricType sparseMetric, double value);
        void IncrementSparseStatistic(MetricType sparseMetric, double value);

        long EntityId { get; }
        /// <summary>
        /// There is one dictionary per StatisticType, each keyed by MetricType, so a metric has at
        /// most one IStatistic within each of the three dictionaries.
        /// </summary>
        Dictionary<MetricType, IStatistic> TimeSpanStatistics { get; }
        Dictionary<MetricType, IStatistic> DiscreteStatistics { get; }
        Dictionary<MetricType, IStatistic> SparseStatistics { get; }
    }
    #endregion

    #region IStatisticsFramework
    public interface IStatisticsFramework : IDisposable
    {
        // Timespan statistics
        void AddTimeSpanStart(MetricType metric);
        /// <summary>
        /// Closes the timespan opened by AddTimeSpanStart for the same metric.
        /// </summary>
        void AddTimeSpanEnd(MetricType metric);

        // Discrete statistics
        void AddDiscreteStatistic(MetricType metric, double value);

        // Sparse statistics
        void ChangeSparseStatistic(MetricType metric, double value);
        void IncrementSparseStatistic(MetricType metric, double value);

        // Timer callbacks
        void OnStatisticsWithdrawTimerTick();
        void OnBufferFlushTimerTick();
    }
    #endregion
}
