using System.Collections.Generic;

namespace Ralsalia.Common.Filter
{
    /// <summary>
    /// The base handlers derive from this, one a kind of column value; a column's handler derives
    /// from one of them and so offers the operators of its kind.
    /// </summary>
    public abstract class SupportedActionsHandlerBase : IFilterSupportedActionsHandler
    {
        private readonly ICollection<QueryFilterOperator> supportedActions;

        protected SupportedActionsHandlerBase(params QueryFilterOperator[] supportedActions)
        {
            this.supportedActions = supportedActions;
        }

        public ICollection<QueryFilterOperator> SupportedActions
        {
            get { return supportedActions; }
        }
    }
}
