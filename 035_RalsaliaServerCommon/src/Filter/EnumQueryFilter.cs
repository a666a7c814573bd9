using System;
using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    ///     Enum query column filter
    /// </summary>
    public abstract class EnumQueryFilter : QueryColumnFilterBase
    {
        /// <summary>
        ///     Inits new instance of EnumQueryFilter
        /// </summary>
        /// <param name="columnName">Object property that this filter is searching in</param>
        /// <param name="elementProperties">Filter element code</param>
        protected EnumQueryFilter(string columnName, ElementProperties elementProperties) : base(columnName, elementProperties)
        {
        }

        public override ICriterion ApplyFilter(ISession session, ICriteria criteria, QueryFilterOperator op, object value)
        {
            // Enum values are compared as their int code, so the column must store the number. A
            // boxed int or int-based enum unboxes; null throws.
            return base.ApplyFilter(session, criteria, op, (int)value);
        }
    }
}
