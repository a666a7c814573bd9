namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Pages sub-transactions in the order of the filter it serves.
    /// </summary>
    public class SubTransactionPageGetter : QueryPageGetter
    {
        public SubTransactionPageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
