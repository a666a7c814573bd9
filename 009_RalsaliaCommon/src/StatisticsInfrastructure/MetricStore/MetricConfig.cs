namespace Ralsalia.Common.StatisticsInfrastructure.MetricStore
{
    /// <summary>
    /// Contains the information about a general metric sample, such as the period between interval, whether we should keep the sample between withdraws, and so on.
    /// </summary>
    public class MetricConfig
    {
        private const double DEFAULT_EMPTY_SAMPLE_VALUE = -1;

        public MetricConfig(int withdrawInterval = 0, double emptySampleValue = DEFAULT_EMPTY_SAMPLE_VALUE, bool zeroOnWithdraw = false, bool perSecondMetric = false)
        {
            WithdrawInterval = withdrawInterval;
            EmptySampleValue = emptySampleValue;
            ZeroOnWithdraw = zeroOnWithdraw;
            PerSecondMetric = perSecondMetric;
        }

        /// <summary>
        /// The sampling period between interval
        /// </summary>
        public int WithdrawInterval { get; private set; }

        /// <summary>
        /// The value to return if the SparseStatisticsCollector has no value for the metric.
        /// </summary>
        public double EmptySampleValue { get; private set; }

        /// <summary>
        /// True if we should reset the accumulated value (and prepare for gathering values for the new interval) between interval
        /// </summary>
        public bool ZeroOnWithdraw { get; private set; }

        /// <summary>
        /// True if the metric is measured per second (for example: throughput)
        /// </summary>
        public bool PerSecondMetric { get; private set; }

        /// <summary>
        /// True only when the empty value differs from -1; a config that gives -1 explicitly counts
        /// as having no empty value.
        /// </summary>
        public bool HasEmptySampleValue()
        {
            return EmptySampleValue != DEFAULT_EMPTY_SAMPLE_VALUE;
        }
    }
}
