/*
 * Base for filters on text columns; the inherited matching includes the LIKE-based operators.
 */
using Ralsalia.Common;

namespace Ralsalia.Server.Common.Filter
{
    public abstract class StringQueryFilter : QueryColumnFilterBase
    {
        protected StringQueryFilter(string columnName, ElementProperties elementProperty) : base(columnName, elementProperty)
        {
        }
    }
}
