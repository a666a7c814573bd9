namespace Ralsalia.Common.Filter
{
    /// <summary>
    /// Dates: equality and ordering.
    /// </summary>
    public abstract class DateSupportedActionsHandler : SupportedActionsHandlerBase
    {
        protected DateSupportedActionsHandler()
            : base(QueryFilterOperator.Eq, QueryFilterOperator.Neq, QueryFilterOperator.Gt,
                   QueryFilterOperator.Lt, QueryFilterOperator.Ge, QueryFilterOperator.Le)
        {
        }
    }
}
