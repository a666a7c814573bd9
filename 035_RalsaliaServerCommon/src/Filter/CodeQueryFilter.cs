using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    ///     Code query column filter
    /// </summary>
    public abstract class CodeQueryFilter : QueryColumnFilterBase
    {
        /// <summary>
        ///     Inits new instance of CodeQueryFilter
        /// </summary>
        /// <param name="columnName">Object property that this filter is searching in</param>
        /// <param name="elementProperty">Filter element code</param>
        protected CodeQueryFilter(string columnName, ElementProperties elementProperty) : base(columnName, elementProperty)
        {}
    }
}
