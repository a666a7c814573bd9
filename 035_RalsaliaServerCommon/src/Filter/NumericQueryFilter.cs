#region usings

using Ralsalia.Common;
using Ralsalia.Common.Filter;

#endregion

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    ///     Numeric query column filter
    /// </summary>
    public abstract class NumericQueryFilter : QueryColumnFilterBase
    {
        /// <summary>
        ///     Inits new instance of NumericQueryFilter
        /// </summary>
        /// <param name="columnName">Object property that this filter is searching in</param>
        /// <param name="elementProperty">Filter element code</param>
        protected NumericQueryFilter(string columnName, ElementProperties elementProperty)
            : base(columnName, elementProperty)
        {            
        }
    }
}
