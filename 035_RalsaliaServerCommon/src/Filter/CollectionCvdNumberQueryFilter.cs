using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Management.Common.Filter;
using NHibernate;
using NHibernate.Criterion;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// This is a three-field filter so that sorting can use filter and then cvdCount. The criterion
    /// itself tests only cvdCount, and the least field is null.
    /// </summary>
    [QueryFilterType(ElementProperties.IE_MANAGEMENT_COLLECTION_CVD_COUNT)]
    public class CollectionCvdNumberQueryFilter : ThreeFieldsQueryFilter
    {
        public CollectionCvdNumberQueryFilter()
            : base("id", "filter", "cvdCount", null, ElementProperties.IE_MANAGEMENT_COLLECTION_CVD_COUNT)
        {
            PageGetter = new CollectionThreeFieldsPageGetter(this);
        }

        public override ICriterion ApplyFilterInternal(ISession session, ICriteria criteria, Ralsalia.Common.Filter.QueryFilterOperator op, object value)
        {
            // The check must be repeated here because ThreeFieldsQueryFilter skips the base
            // support check.
            if (!SupportedActions.Contains(op))
            {
                throw new System.ApplicationException(string.Format("Operand '{0}' not supported by this filter", op.DisplayStringValue));
            }
            switch (op.EnumValue)
            {
                case QueryFilterOperator.Codes.Equal:
                    if (value != null)
                    {
                        // The column name is written out rather than taken from minorFieldName, so
                        // both must change together.
                        return Restrictions.Eq("cvdCount", value);
                    }
                    return Restrictions.IsNull("cvdCount");
                case QueryFilterOperator.Codes.NotEqual:
                    // Rows with a NULL count are included in NotEqual.
                    return Restrictions.Or(Restrictions.IsNull("cvdCount"), Restrictions.Not(Restrictions.Eq("cvdCount", value)));
                case QueryFilterOperator.Codes.Less:
                    return Restrictions.Lt("cvdCount", value);
                case QueryFilterOperator.Codes.Greater:
                    return Restrictions.Gt("cvdCount", value);
                case QueryFilterOperator.Codes.LessOrEqual:
                    return Restrictions.Le("cvdCount", value);
                case QueryFilterOperator.Codes.GreaterOrEqual:
                    return Restrictions.Ge("cvdCount", value);
                default:
                    // Every other operator yields null.
                    return null;
            }
        }
    }
}
