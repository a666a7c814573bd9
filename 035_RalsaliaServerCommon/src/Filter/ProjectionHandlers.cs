using System;
using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Groups the rows by the column. Only grouping by the column's own value is served; grouping a
    /// date column by day, week, month or year is not.
    /// </summary>
    [QueryProjectionType(ProjectionProperties.GROUP_PROJECTION)]
    public class GroupProjectionHandler : IProjectionHandler
    {
        public void ApplyProjection(ISession session, IDatabaseField field, string alias, ProjectionDirective projectionDirective, ProjectionList projectionList)
        {
            if (projectionDirective != ProjectionDirective.GroupByField)
            {
                throw new NotSupportedException(string.Format("Grouping '{0}' is not supported", projectionDirective));
            }
            projectionList.Add(Projections.GroupProperty(field.FieldName), alias);
        }
    }

    /// <summary>
    /// An aggregate of the column over the rows (or over each group, where a group projection is
    /// given too).
    /// </summary>
    public abstract class AggregateProjectionHandler : IProjectionHandler
    {
        private readonly Func<string, IProjection> aggregate;

        protected AggregateProjectionHandler(Func<string, IProjection> aggregate)
        {
            this.aggregate = aggregate;
        }

        public void ApplyProjection(ISession session, IDatabaseField field, string alias, ProjectionDirective projectionDirective, ProjectionList projectionList)
        {
            projectionList.Add(aggregate(field.FieldName), alias);
        }
    }

    [QueryProjectionType(ProjectionProperties.COUNT_PROJECTION)]
    public class CountProjectionHandler : AggregateProjectionHandler
    {
        public CountProjectionHandler() : base(Projections.Count) { }
    }

    [QueryProjectionType(ProjectionProperties.COUNT_DISTINCT_PROJECTION)]
    public class CountDistinctProjectionHandler : AggregateProjectionHandler
    {
        public CountDistinctProjectionHandler() : base(Projections.CountDistinct) { }
    }

    [QueryProjectionType(ProjectionProperties.AVERAGE_PROJECTION)]
    public class AverageProjectionHandler : AggregateProjectionHandler
    {
        public AverageProjectionHandler() : base(Projections.Avg) { }
    }

    [QueryProjectionType(ProjectionProperties.SUM_PROJECTION)]
    public class SumProjectionHandler : AggregateProjectionHandler
    {
        public SumProjectionHandler() : base(Projections.Sum) { }
    }

    [QueryProjectionType(ProjectionProperties.MIN_PROJECTION)]
    public class MinProjectionHandler : AggregateProjectionHandler
    {
        public MinProjectionHandler() : base(Projections.Min) { }
    }

    [QueryProjectionType(ProjectionProperties.MAX_PROJECTION)]
    public class MaxProjectionHandler : AggregateProjectionHandler
    {
        public MaxProjectionHandler() : base(Projections.Max) { }
    }
}
