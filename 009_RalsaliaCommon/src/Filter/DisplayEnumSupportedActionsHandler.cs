namespace Ralsalia.Common.Filter
{
    /// <summary>
    /// Columns showing one of a fixed set of display strings.
    /// </summary>
    public abstract class DisplayEnumSupportedActionsHandler : SupportedActionsHandlerBase
    {
        protected DisplayEnumSupportedActionsHandler()
            : base(QueryFilterOperator.Eq, QueryFilterOperator.Neq)
        {
        }
    }
}
