using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Filter over a value spread across up to three columns (major, minor, least), plus its own ID
    /// column. FieldName is the major column.
    /// </summary>
    public abstract class ThreeFieldsQueryFilter: QueryColumnFilterBase
    {
        protected ThreeFieldsQueryFilter(string idFieldName, string majorFieldName, string minorFieldName, string miniFieldName, ElementProperties elementProperty) :base(majorFieldName, elementProperty)
        {
            this.idFieldName = idFieldName;
            this.miniFieldName = miniFieldName;
            this.minorFieldName = minorFieldName;
            this.majorFieldName = majorFieldName;
        }

        private readonly string idFieldName;
        /// <summary>
        ///     Gets ID field name
        /// </summary>
        public override string IdFieldName
        {
            get { return idFieldName; }
        }

        protected readonly string majorFieldName;
        /// <summary>
        ///     Gets field name for major sorting
        /// </summary>
        public override string MajorFieldName
        {
            get { return majorFieldName; }
        }

        protected readonly string minorFieldName;
        /// <summary>
        ///     Gets field name for minor sorting
        /// </summary>
        public override string MinorFieldName
        {
            get { return minorFieldName; }
        }

        private readonly string miniFieldName;
        /// <summary>
        ///     Gets field name for least sorting
        /// </summary>
        public override string MiniFieldName
        {
            get { return miniFieldName; }
        }

        /// <summary>
        /// A filter that adds no rule of its own (the base image name and version columns) matches
        /// on its major column, like a single-column filter.
        /// </summary>
        public virtual ICriterion ApplyFilterInternal(ISession session, ICriteria criteria, QueryFilterOperator op, object value)
        {
            return base.ApplyFilter(session, criteria, op, value);
        }

        /// <summary>
        /// This bypasses the base operator switch and its support check completely. Any operator
        /// check must be done in ApplyFilterInternal.
        /// </summary>
        public override ICriterion ApplyFilter(ISession session, ICriteria criteria, QueryFilterOperator op, object value)
        {
            return ApplyFilterInternal(session, criteria, op, value);
        }
    }
}
