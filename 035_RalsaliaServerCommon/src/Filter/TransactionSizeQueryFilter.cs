/*
 * Filter tagged TRANSACTION_TOTAL_SIZE that passes the "totalDataSize" path to
 * SizeMBToBytesQueryFilter and pages through a TransactionPageGetter.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.TRANSACTION_TOTAL_SIZE)]
    public class TransactionSizeQueryFilter : SizeMBToBytesQueryFilter
    {
        public TransactionSizeQueryFilter()
            : base("totalDataSize", ElementProperties.TRANSACTION_TOTAL_SIZE)
        {
            PageGetter = new TransactionPageGetter(this);
        }
    }
}
