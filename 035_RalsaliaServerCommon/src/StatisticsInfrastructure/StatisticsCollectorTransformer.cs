using System;
using System.Collections;
using System.Linq;
using NHibernate.Transform;
using Ralsalia.Common.StatisticsInfrastructure;

namespace Ralsalia.Server.Common.StatisticsInfrastructure
{
    /// <summary>
    /// Turns a row of any of the three statistic tables into a StatisticsCollectorInfo: the
    /// parent entity is the perspective, and the value is the row's Value (sparse), Average
    /// (discrete) or TotalPercent (time span).
    /// </summary>
    public class StatisticsCollectorTransformer : IResultTransformer
    {
        private static readonly string[] ValueColumns = { "Value", "Average", "TotalPercent" };

        public object TransformTuple(object[] tuple, string[] aliases)
        {
            Func<string, object> column = name =>
            {
                int index = Array.FindIndex(aliases, alias => string.Equals(alias, name, StringComparison.OrdinalIgnoreCase));
                return index < 0 ? null : tuple[index];
            };

            object value = ValueColumns.Select(column).FirstOrDefault(v => v != null);
            return new StatisticsCollectorInfo(
                Convert.ToInt64(column("ParentId")),
                Convert.ToInt64(column("EntityId")),
                Convert.ToInt32(column("Metric")),
                value == null ? 0 : Convert.ToDouble(value),
                Convert.ToDateTime(column("Time")),
                null);
        }

        public IList TransformList(IList collection)
        {
            return collection;
        }
    }
}
