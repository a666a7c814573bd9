using System;
using System.Globalization;
using Ralsalia.Common.StatisticsInfrastructure.MetricStore;

namespace Ralsalia.Common.StatisticsInfrastructure.Persistency
{
    /// <summary>
    /// One withdrawn sample: the value a statistic gathered for an entity up to TimeStamp.
    /// </summary>
    public class StatisticInfo : IStatisticInfo
    {
        public long PerspectiveId { get; set; }
        public long EntityId { get; set; }
        public DateTime TimeStamp { get; set; }
        public MetricType Metric { get; set; }
        public StatisticType StatisticType { get; set; }
        public double Value { get; set; }

        public string GetSqlValue()
        {
            return Value.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
