namespace Ralsalia.Common.Filter
{
    /// <summary>
    /// Text: equality, substring, prefix and suffix matches, and In for a list of alternatives.
    /// </summary>
    public abstract class StringSupportedActionsHandler : SupportedActionsHandlerBase
    {
        protected StringSupportedActionsHandler()
            : base(QueryFilterOperator.Eq, QueryFilterOperator.Neq, QueryFilterOperator.Contains,
                   QueryFilterOperator.NotContains, QueryFilterOperator.Begins, QueryFilterOperator.Ends,
                   QueryFilterOperator.In)
        {
        }
    }
}
