/*
 * Numeric transaction filter tagged TRANSACTION_POST_DEDUP_FILE_COUNT that compares the
 * "postDedupFileCount" property and pages through a TransactionPageGetter.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.TRANSACTION_POST_DEDUP_FILE_COUNT)]
    public class TransactionPostDedupFileCountQueryFilter : NumericQueryFilter
    {
        public TransactionPostDedupFileCountQueryFilter()
            : base("postDedupFileCount", ElementProperties.TRANSACTION_POST_DEDUP_FILE_COUNT)
        {
            PageGetter = new TransactionPageGetter(this);
        }
    }
}
