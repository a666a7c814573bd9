/*
 * Filters rows by their ad group. ApplyFilter builds a subquery over AdGroup joined to its
 * Containers, keeps groups whose configured property matches a requested id, and projects the
 * container ids. It returns a criterion that the row's container-id property is in that list.
 * BuildIdInCriteria builds the id match, and the two subclasses differ only in which property
 * holds the container id.
 */
using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Filter
{
    public abstract class AdEntityQueryFilterBase : QueryColumnFilterBase
    {
        /// <summary>
        /// Property of the queried row that is tested against the subquery's container ids: "id" in
        /// the container subclass, "container.id" in the other.
        /// </summary>
        private readonly string containerIdPropertyName;
        /// <summary>
        /// AdGroup property compared with each requested id.
        /// </summary>
        private readonly string adGroupPropertyName;

        protected AdEntityQueryFilterBase(string containerIdPropertyName, string adGroupPropertyName, ElementProperties elementProperty) : base(ID_FIELD_NAME, elementProperty)
        {
            this.containerIdPropertyName = containerIdPropertyName;
            this.adGroupPropertyName = adGroupPropertyName;
        }

        public override ICriterion ApplyFilter(ISession session, ICriteria criteria, QueryFilterOperator op, object value)
        {
            // Eq is accepted even when the handler for this element code does not list it; any
            // other unlisted operator throws.
            if (!SupportedActions.Contains(op) && op.EnumValue != QueryFilterOperator.Codes.Eq)
            {
                throw new System.ApplicationException(string.Format("Operand '{0}' not supported by this filter", op.DisplayStringValue));
            }
            var sq = DetachedCriteria.For<AdGroup>()
                    .CreateAlias("Containers", "containers")
                    .Add(BuildIdInCriteria(op, value))
                    .SetProjection(Projections.ProjectionList()
                        .Add(Projections.Property("containers.id"))
                    );
            return Subqueries.PropertyIn(containerIdPropertyName, sq);
        }

        private ICriterion BuildIdInCriteria(QueryFilterOperator op, object value)
        {
            switch (op.EnumValue)
            {
                case QueryFilterOperator.Codes.Eq:
                case QueryFilterOperator.Codes.In:
                    // Takes a string array or a comma-separated string, with no trimming, so "3,
                    // 7" gives "3" and " 7"; a null value makes Split throw.
                    string[] ids = value as string[] ?? ((string)value).Split(',');
                    var critExpr = new SimpleExpression[ids.Length];
                    for (int i = 0; i < critExpr.Length; i++)
                    {
                        critExpr[i] = Restrictions.Eq(adGroupPropertyName, ids[i]);
                    }
                    if (ids.Length == 1)
                    {
                        return critExpr[0];
                    }
                    AbstractCriterion res = null;
                    // Folds the terms left to right, so ids 3,7,9 give Or(Or(p=3, p=7), p=9); an
                    // empty array skips both loops and returns null.
                    for (int i = 0; i < critExpr.Length - 1; i++)
                    {
                        res = Restrictions.Or(i == 0 ? critExpr[0] : res, critExpr[i + 1]);
                    }
                    return res;
                default:
                    throw new System.ApplicationException(string.Format("Operand '{0}' not supported by this filter", op.DisplayStringValue));
            }
        }
    }

    public abstract class ContainerAdEntityQueryFilterBase : AdEntityQueryFilterBase
    {
        protected ContainerAdEntityQueryFilterBase(string propertyName, ElementProperties elementProperty)
            : base(ID_FIELD_NAME, propertyName, elementProperty)
        {
        }
    }

    public abstract class PvdAdEntityQueryFilterBase : AdEntityQueryFilterBase
    {
        protected PvdAdEntityQueryFilterBase(string propertyName, ElementProperties elementProperty) : base("container.id", propertyName, elementProperty)
        {
        }
    }
}
