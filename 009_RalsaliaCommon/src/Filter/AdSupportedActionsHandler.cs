namespace Ralsalia.Common.Filter
{
    /// <summary>
    /// Directory group, organizational unit and domain columns: the values are picked from a
    /// list, so they are matched with In.
    /// </summary>
    public abstract class AdSupportedActionsHandler : SupportedActionsHandlerBase
    {
        protected AdSupportedActionsHandler()
            : base(QueryFilterOperator.In)
        {
        }
    }
}
