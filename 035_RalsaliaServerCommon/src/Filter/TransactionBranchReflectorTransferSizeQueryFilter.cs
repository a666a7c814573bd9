/*
 * Filter tagged TRANSACTION_BRANCH_REFLECTOR_TRANSFER_SIZE that passes the
 * "reflectorActualTransferSize" path to SizeMBToBytesQueryFilter and pages transaction results
 * through a TransactionPageGetter bound to the instance.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.TRANSACTION_BRANCH_REFLECTOR_TRANSFER_SIZE)]
    public class TransactionBranchReflectorTransferSizeQueryFilter : SizeMBToBytesQueryFilter
    {
        public TransactionBranchReflectorTransferSizeQueryFilter()
            :
                base("reflectorActualTransferSize", ElementProperties.TRANSACTION_BRANCH_REFLECTOR_TRANSFER_SIZE)
        {
            PageGetter = new TransactionPageGetter(this);
        }
    }
}
