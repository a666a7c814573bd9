/*
 * Base for filters on boolean columns, adding nothing to the inherited single-column matching.
 */
using Ralsalia.Common;

namespace Ralsalia.Server.Common.Filter
{
    public abstract class BoolQueryFilter : QueryColumnFilterBase
    {
        protected BoolQueryFilter(string columnName, ElementProperties elementProperty) : base(columnName, elementProperty)
        {}
    }
}
