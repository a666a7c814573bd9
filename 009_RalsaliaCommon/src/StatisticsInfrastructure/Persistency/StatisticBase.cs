using System;
using Ralsalia.Common.StatisticsInfrastructure.MetricStore;

namespace Ralsalia.Common.StatisticsInfrastructure.Persistency
{
    /// <summary>
    /// What the three kinds of statistic share: the metric, and the time of the last withdraw,
    /// which starts the interval the next withdraw covers.
    /// </summary>
    public abstract class StatisticBase : IStatistic
    {
        protected readonly MetricType metric;
        protected DateTime lastWithdrawTime;

        protected StatisticBase(MetricType metric, DateTime creationTime)
        {
            this.metric = metric;
            lastWithdrawTime = creationTime;
        }

        public DateTime GetLastWithdrawTime()
        {
            return lastWithdrawTime;
        }

        public abstract bool HasContent();

        /// <summary>
        /// The value gathered since the last withdraw, up to currentTime, which starts the next
        /// interval.
        /// </summary>
        public IStatisticInfo WithdrawStatisticInfo(DateTime currentTime)
        {
            var info = new StatisticInfo
                {
                    Metric = metric,
                    StatisticType = Type,
                    TimeStamp = currentTime,
                    Value = Withdraw(currentTime)
                };
            lastWithdrawTime = currentTime;
            return info;
        }

        protected abstract StatisticType Type { get; }

        protected abstract double Withdraw(DateTime currentTime);
    }
}
