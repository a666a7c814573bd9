using System;
using Ralsalia.Common.StatisticsInfrastructure.MetricStore;

namespace Ralsalia.Common.StatisticsInfrastructure.Persistency
{
    /// <summary>
    /// Separate samples (a latency, a memory reading); a withdraw gives their average and starts
    /// over.
    /// </summary>
    public class DiscreteStatistic : StatisticBase
    {
        private double sum;
        private long count;

        public DiscreteStatistic(MetricType metric, DateTime creationTime)
            : base(metric, creationTime)
        {
        }

        public void Add(double value)
        {
            sum += value;
            count++;
        }

        public override bool HasContent()
        {
            return count > 0;
        }

        protected override StatisticType Type
        {
            get { return StatisticType.DiscreteStatistic; }
        }

        protected override double Withdraw(DateTime currentTime)
        {
            double average = count == 0 ? 0 : sum / count;
            sum = 0;
            count = 0;
            return average;
        }
    }
}
