/*
 * Answers which metric types a store accepts for each statistic type, using a dictionary that
 * subclasses fill in their constructors.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralsalia.Common.StatisticsInfrastructure.MetricStore
{
    public abstract class BaseMetricStore : IMetricStore
    {
        protected Dictionary<StatisticType, List<MetricType>> MetricDictionary { get; set; }

        public IEnumerable<MetricType> GetValidMetrics(StatisticType type)
        {
            // Throws KeyNotFoundException if the subclass left this statistic type out of the
            // dictionary.
            return MetricDictionary[type];
        }

        public IEnumerable<MetricType> GetAllValidMetrics()
        {
            // The result is lazy: every StatisticType value must have a key, or enumerating the
            // result throws.
            return Enum.GetValues(typeof(StatisticType)).Cast<StatisticType>().SelectMany(GetValidMetrics);
        }
    }
}
