/*
 * Base for filters on date-time columns; it adds nothing to the inherited single-column operators.
 */
using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    public abstract class DateTimeQueryFilter : QueryColumnFilterBase
    {
        protected DateTimeQueryFilter(string columnName, ElementProperties elementProperty)
            : base(columnName, elementProperty)
        {}
    }
}
