/*
 * Lets durations be filtered against a column held as whole seconds. ApplyFilter converts the
 * TimeSpan to seconds, dropping the fraction so 90.7 s becomes 90, then runs the inherited
 * comparison.
 */
using System;
using NHibernate;
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    public abstract class DurationQueryFilter : QueryColumnFilterBase
    {
        protected DurationQueryFilter(string columnName, ElementProperties elementProperty)
            : base(columnName, elementProperty)
        {}

        public override NHibernate.Criterion.ICriterion ApplyFilter(ISession session, ICriteria criteria, QueryFilterOperator op, object value)
        {
            return base.ApplyFilter(session, criteria, op, (long)((TimeSpan)value).TotalSeconds);
        }
    }
}
