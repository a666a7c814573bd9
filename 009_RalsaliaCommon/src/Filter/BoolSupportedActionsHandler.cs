namespace Ralsalia.Common.Filter
{
    /// <summary>
    /// Yes/no columns.
    /// </summary>
    public abstract class BoolSupportedActionsHandler : SupportedActionsHandlerBase
    {
        protected BoolSupportedActionsHandler()
            : base(QueryFilterOperator.Eq, QueryFilterOperator.Neq)
        {
        }
    }
}
