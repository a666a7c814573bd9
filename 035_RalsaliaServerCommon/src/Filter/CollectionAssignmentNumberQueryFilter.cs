/*
 * Filters collections by their assignment count. The three-field base gets "filter" as its major
 * field, so base matching and MajorFieldName point there. ApplyFilterInternal therefore overrides
 * matching to compare "assignmentCount" directly, after checking the operator against the
 * supported set.
 */
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using NHibernate;
using NHibernate.Criterion;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.COLLECTION_ASSIGNMENT_NUMBER)]
    public class CollectionAssignmentNumberQueryFilter : ThreeFieldsQueryFilter
    {
        public CollectionAssignmentNumberQueryFilter()
            : base("id", "filter", "assignmentCount", null, ElementProperties.COLLECTION_ASSIGNMENT_NUMBER)
        {
            PageGetter = new CollectionThreeFieldsPageGetter(this);
        }

        public override ICriterion ApplyFilterInternal(ISession session, ICriteria criteria, Ralsalia.Common.Filter.QueryFilterOperator op, object value)
        {
            if (!SupportedActions.Contains(op))
            {
                throw new System.ApplicationException(string.Format("Operand '{0}' not supported by this filter", op.DisplayStringValue));
            }
            switch (op.EnumValue)
            {
                case QueryFilterOperator.Codes.Eq:
                    if (value != null)
                    {
                        return Restrictions.Eq("assignmentCount", value);
                    }
                    // Eq with a null value matches rows whose count is null.
                    return Restrictions.IsNull("assignmentCount");
                case QueryFilterOperator.Codes.Neq:
                    // Null counts are added explicitly because a plain not-equal comparison in SQL
                    // never matches a NULL column.
                    return Restrictions.Or(Restrictions.IsNull("assignmentCount"),Restrictions.Not(Restrictions.Eq("assignmentCount", value)));
                case QueryFilterOperator.Codes.Lt:
                    return Restrictions.Lt("assignmentCount", value);
                case QueryFilterOperator.Codes.Gt:
                    return Restrictions.Gt("assignmentCount", value);
                case QueryFilterOperator.Codes.Le:
                    return Restrictions.Le("assignmentCount", value);
                case QueryFilterOperator.Codes.Ge:
                    return Restrictions.Ge("assignmentCount", value);
                default:
                    // Any supported operator without a case here yields a null criterion.
                    return null;
            }
        }
    }
}
