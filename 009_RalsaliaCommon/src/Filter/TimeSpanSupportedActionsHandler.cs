namespace Ralsalia.Common.Filter
{
    /// <summary>
    /// Durations: ordering only.
    /// </summary>
    public abstract class TimeSpanSupportedActionsHandler : SupportedActionsHandlerBase
    {
        protected TimeSpanSupportedActionsHandler()
            : base(QueryFilterOperator.Gt, QueryFilterOperator.Lt, QueryFilterOperator.Ge,
                   QueryFilterOperator.Le)
        {
        }
    }
}
