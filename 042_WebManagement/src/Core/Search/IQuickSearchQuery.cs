/*
 * Quick search contract: the search text plus the element properties it may query.
 */
using System.Collections.Generic;
using Ralsalia.Common;

namespace Web.Management.Core.Search
{
    public interface IQuickSearchQuery
    {
        string SearchString { get; set; }
        IEnumerable<ElementProperties> QueryableElemntProperties { get; set; }
    }
}
