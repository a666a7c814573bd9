namespace Ralsalia.Common.Filter
{
    /// <summary>
    /// Numbers: equality and ordering.
    /// </summary>
    public abstract class NumericSupportedActionsHandler : SupportedActionsHandlerBase
    {
        protected NumericSupportedActionsHandler()
            : base(QueryFilterOperator.Eq, QueryFilterOperator.Neq, QueryFilterOperator.Gt,
                   QueryFilterOperator.Lt, QueryFilterOperator.Ge, QueryFilterOperator.Le)
        {
        }
    }
}
