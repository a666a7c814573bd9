namespace Ralsalia.Common.Filter
{
    /// <summary>
    /// Image versions: equality and ordering.
    /// </summary>
    public abstract class ImageVersionSupportedActionsHandler : SupportedActionsHandlerBase
    {
        protected ImageVersionSupportedActionsHandler()
            : base(QueryFilterOperator.Eq, QueryFilterOperator.Neq, QueryFilterOperator.Gt,
                   QueryFilterOperator.Lt, QueryFilterOperator.Ge, QueryFilterOperator.Le)
        {
        }
    }
}
