/*
 * Filter tagged TRANSACTION_ACTUAL_SIZE that passes the "actualTransferSize" path to
 * SizeMBToBytesQueryFilter and pages transaction results through a TransactionPageGetter.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.TRANSACTION_ACTUAL_SIZE)]
    public class TransactionActualSizeQueryFilter : SizeMBToBytesQueryFilter
    {
        public TransactionActualSizeQueryFilter()
            : base("actualTransferSize", ElementProperties.TRANSACTION_ACTUAL_SIZE)
        {
            PageGetter = new TransactionPageGetter(this);
        }
    }
}
