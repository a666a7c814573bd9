namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Pages transactions by base image name and version in the order of the filter it serves.
    /// </summary>
    public class TransactionBaseImagePageGetter : QueryPageGetter
    {
        public TransactionBaseImagePageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
