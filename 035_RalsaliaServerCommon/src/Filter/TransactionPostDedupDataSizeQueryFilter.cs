/*
 * Filter tagged TRANSACTION_POST_DEDUP_DATA_SIZE that passes the "postDedupDataSize" path to
 * SizeMBToBytesQueryFilter and pages through a TransactionPageGetter.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.TRANSACTION_POST_DEDUP_DATA_SIZE)]
    public class TransactionPostDedupDataSizeQueryFilter : SizeMBToBytesQueryFilter
    {
        public TransactionPostDedupDataSizeQueryFilter()
            : base("postDedupDataSize", ElementProperties.TRANSACTION_POST_DEDUP_DATA_SIZE)
        {
            PageGetter = new TransactionPageGetter(this);
        }
    }
}
