/*
 * Defines filter primitives: a delegate that transforms a FilterDescription, projection directives
 * and aggregate kinds, and the And/Or combinator.
 */
namespace Ralsalia.Common.Filter
{
    #region General

    public delegate void TransformDelegate(FilterDescription filter);

    #endregion General

    #region Aggregation / Projections

    public enum ProjectionDirective
    {
        GroupByDay,
        GroupByMonth,
        GroupByYear,
        GroupByWeek,
        /// <summary>
        /// The date groupings count from 0 to 3, and explicit 10 and 20 leave gaps between the
        /// directive kinds.
        /// </summary>
        GroupByField = 10,
        Function = 20
    }

    public enum ProjectionProperties
    {
        GROUP_PROJECTION = 0,
        /// <summary>
        /// The aggregate functions sit at 20 to 25, apart from GROUP_PROJECTION at 0, matching the
        /// spacing of Function at 20 above.
        /// </summary>
        COUNT_PROJECTION = 20,
        AVERAGE_PROJECTION = 21,
        SUM_PROJECTION = 22,
        MIN_PROJECTION = 23,
        MAX_PROJECTION = 24,
        COUNT_DISTINCT_PROJECTION = 25,
    }

    #endregion Aggregation / Projections

    #region Expressions

    public enum FilterExpressionOperator
    {
        And,
        Or
    }

    #endregion Expressions
}
