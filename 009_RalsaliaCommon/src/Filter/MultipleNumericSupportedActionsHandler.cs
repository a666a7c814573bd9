namespace Ralsalia.Common.Filter
{
    /// <summary>
    /// Numbers that may also be given as a list, matched with In.
    /// </summary>
    public abstract class MultipleNumericSupportedActionsHandler : SupportedActionsHandlerBase
    {
        protected MultipleNumericSupportedActionsHandler()
            : base(QueryFilterOperator.Eq, QueryFilterOperator.Neq, QueryFilterOperator.Gt,
                   QueryFilterOperator.Lt, QueryFilterOperator.Ge, QueryFilterOperator.Le,
                   QueryFilterOperator.In)
        {
        }
    }
}
