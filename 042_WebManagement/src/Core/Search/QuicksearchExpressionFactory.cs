using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Web.Management.Core.Search
{
    /// <summary>
    /// The grid's quick search: the text is looked for in each of the given columns, and a row
    /// matches when any of them contains it. No text or no column gives an empty expression.
    /// </summary>
    public static class QuicksearchExpressionFactory
    {
        public static FilterExpression GetSearchStringExpression(string searchString, IEnumerable<ElementProperties> properties)
        {
            if (string.IsNullOrWhiteSpace(searchString) || properties == null)
            {
                return FilterExpressions.Empty();
            }
            return FilterExpressions.Or(properties.Select(p => new FilterDescription(p, QueryFilterOperator.Contains, searchString.Trim())).ToArray());
        }
    }
}
