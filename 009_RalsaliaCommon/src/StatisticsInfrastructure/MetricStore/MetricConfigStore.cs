/*
 * Maps metric types to their sampling settings and falls back to one shared default for any metric
 * not listed. The table is filled once in the constructor, and callers read it through
 * GetMetricInfo or as a whole dictionary.
 */
using System.Collections.Generic;

namespace Ralsalia.Common.StatisticsInfrastructure.MetricStore
{
    /// <summary>
    /// Contains the metric info for metrics that not default
    /// </summary>
    public class MetricConfigStore : IMetricConfigStore
    {
        private readonly MetricConfig defaultMetricConfig;
        private readonly Dictionary<MetricType, MetricConfig> metricConfigs = new Dictionary<MetricType, MetricConfig>();

        public MetricConfigStore()
        {
            // Uses the same values as the MetricConfig parameter defaults; the -1 empty value
            // makes HasEmptySampleValue return false.
            defaultMetricConfig = new MetricConfig(0, -1, false, false);
            // This is the only entry with a real empty value: with no sample it reports 100, and
            // HasEmptySampleValue is true.
            metricConfigs.Add(
                MetricType.ServerBackpressureAvailableMemory,
                new MetricConfig(0, 100, false, false));
            // Throughput metrics are reset on each withdraw and marked per-second.
            metricConfigs.Add(
                MetricType.VolumeReadThroughput,
                new MetricConfig(0, -1, true, true));
            metricConfigs.Add(
                MetricType.VolumeWriteThroughput,
                new MetricConfig(0, -1, true, true));
            metricConfigs.Add(
                MetricType.ServerNetworkSendThroughput,
                new MetricConfig(0, -1, true, true));
            metricConfigs.Add(
                MetricType.ServerNetworkReceiveThroughput,
                new MetricConfig(0, -1, true, true));
            // Event counts are also reset on withdraw, but they are not per-second.
            metricConfigs.Add(
                MetricType.VolumeDisconnectEvents,
                new MetricConfig(0, -1, true, false));
            metricConfigs.Add(
                MetricType.VolumeSISInconsistencyEvents,
                new MetricConfig(0, -1, true, false));
            metricConfigs.Add(
                MetricType.ServerFailedUploadEvents,
                new MetricConfig(0, -1, true, false));
        }

        /// <summary>
        /// Returns the metric info of the given metric, or the default metric info if it has none.
        /// </summary>
        /// <returns>The metric info of the metric</returns>
        public MetricConfig GetMetricInfo(MetricType type)
        {
            // Every unlisted metric gets the same default instance, not a copy.
            return metricConfigs.ContainsKey(type) ? metricConfigs[type] : defaultMetricConfig;
        }

        public Dictionary<MetricType, MetricConfig> GetAllMetricInfos()
        {
            // Returns the live dictionary, not a copy, and the dictionary does not contain the
            // default config.
            return metricConfigs;
        }
    }
    
}
