/*
 * Seeds the volume metrics shared by the management and server volume stores, which append their
 * own in their constructors.
 */
using System.Collections.Generic;

namespace Ralsalia.Common.StatisticsInfrastructure.MetricStore {
    public abstract class CommonVolumeMetricStore : BaseMetricStore {
        public CommonVolumeMetricStore() {
            MetricDictionary = new Dictionary<StatisticType, List<MetricType>> {
                {
                    StatisticType.DiscreteStatistic,
                    new List<MetricType>()
                },
                {
                    StatisticType.TimeSpanStatistic,
                    new List<MetricType> {
                        MetricType.VolumeUnmounted
                    }
                },
                {
                    StatisticType.SparseStatistic,
                    new List<MetricType> {
                        MetricType.VolumeDisconnectEvents,
                        MetricType.VolumeSISInconsistencyEvents
                    }
                }
            };
        }
    }

}
