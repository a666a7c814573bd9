/*
 * Filter tagged TRANSACTION_PRE_LZ_TRANSFER_SIZE that passes the "preLzTransferSize" path to
 * SizeMBToBytesQueryFilter and pages through a TransactionPageGetter.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.TRANSACTION_PRE_LZ_TRANSFER_SIZE)]
    public class TransactionPreLzTransferSizeQueryFilter : SizeMBToBytesQueryFilter
    {
        public TransactionPreLzTransferSizeQueryFilter()
            : base("preLzTransferSize", ElementProperties.TRANSACTION_PRE_LZ_TRANSFER_SIZE)
        {
            PageGetter = new TransactionPageGetter(this);
        }
    }
}
