using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// This file count is a plain number; the matching data size goes through the size filter.
    /// </summary>
    [QueryFilterType(ElementProperties.TransactionPostDedupFileCount)]
    public class TransactionPostDedupFileCountQueryFilter : NumericQueryFilter
    {
        public TransactionPostDedupFileCountQueryFilter()
            : base("postDedupFileCount", ElementProperties.TransactionPostDedupFileCount)
        {
            PageGetter = new TransactionPageGetter(this);
        }
    }
}
