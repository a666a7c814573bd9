using System;
using Ralsalia.Common.StatisticsInfrastructure.MetricStore;

namespace Ralsalia.Common.StatisticsInfrastructure.Persistency
{
    /// <summary>
    /// How long a state (throttling, an unmounted volume, ...) lasted in the interval: the seconds
    /// between each start and its end, a span still open counting up to the withdraw.
    /// </summary>
    public class TimeSpanStatistic : StatisticBase
    {
        private TimeSpan total = TimeSpan.Zero;
        private DateTime? openSince;

        public TimeSpanStatistic(MetricType metric, DateTime creationTime)
            : base(metric, creationTime)
        {
        }

        /// <summary>
        /// A start while a span is open is ignored, so the first start counts.
        /// </summary>
        public void Start(DateTime time)
        {
            if (!openSince.HasValue)
            {
                openSince = time;
            }
        }

        /// <summary>
        /// An end without a start is ignored.
        /// </summary>
        public void End(DateTime time)
        {
            if (openSince.HasValue)
            {
                total += time - openSince.Value;
                openSince = null;
            }
        }

        public override bool HasContent()
        {
            return total > TimeSpan.Zero || openSince.HasValue;
        }

        protected override StatisticType Type
        {
            get { return StatisticType.TimeSpanStatistic; }
        }

        protected override double Withdraw(DateTime currentTime)
        {
            if (openSince.HasValue)
            {
                End(currentTime);
                Start(currentTime);
            }
            double seconds = total.TotalSeconds;
            total = TimeSpan.Zero;
            return seconds;
        }
    }
}
