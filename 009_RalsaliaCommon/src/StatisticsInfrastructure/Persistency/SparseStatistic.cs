using System;
using Ralsalia.Common.StatisticsInfrastructure.MetricStore;

namespace Ralsalia.Common.StatisticsInfrastructure.Persistency
{
    /// <summary>
    /// A value that is set or added to now and then (a count, a throughput); its MetricConfig says
    /// whether a withdraw zeroes it, whether it is given per second of the interval and what an
    /// unset value reads as.
    /// </summary>
    public class SparseStatistic : StatisticBase
    {
        private readonly MetricConfig config;
        private double value;
        private bool hasValue;

        public SparseStatistic(MetricType metric, MetricConfig config, DateTime creationTime)
            : base(metric, creationTime)
        {
            this.config = config;
        }

        public void Change(double newValue)
        {
            value = newValue;
            hasValue = true;
        }

        public void Increment(double delta)
        {
            value += delta;
            hasValue = true;
        }

        public override bool HasContent()
        {
            return hasValue || config.HasEmptySampleValue();
        }

        protected override StatisticType Type
        {
            get { return StatisticType.SparseStatistic; }
        }

        protected override double Withdraw(DateTime currentTime)
        {
            if (!hasValue)
            {
                return config.EmptySampleValue;
            }
            double result = value;
            if (config.PerSecondMetric)
            {
                double seconds = (currentTime - lastWithdrawTime).TotalSeconds;
                result = seconds > 0 ? value / seconds : 0;
            }
            if (config.ZeroOnWithdraw)
            {
                value = 0;
            }
            return result;
        }
    }
}
