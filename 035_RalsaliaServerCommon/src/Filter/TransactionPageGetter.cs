namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Pages transactions in the order of the filter it serves.
    /// </summary>
    public class TransactionPageGetter : QueryPageGetter
    {
        public TransactionPageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
