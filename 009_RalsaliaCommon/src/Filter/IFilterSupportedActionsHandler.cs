/*
 * Exposes which QueryFilterOperator values a handler supports.
 */
using System.Collections.Generic;

namespace Ralsalia.Common.Filter
{
    public interface IFilterSupportedActionsHandler
    {
        ICollection<QueryFilterOperator> SupportedActions { get; }
    }
}
