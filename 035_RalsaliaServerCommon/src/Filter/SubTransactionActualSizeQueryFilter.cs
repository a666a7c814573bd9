/*
 * Filter tagged SUBTRANSACTION_ACTUAL_SIZE that hands the "actualTransferSize" path to
 * SizeMBToBytesQueryFilter and pages sub-transaction results through a SubTransactionPageGetter.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.SUBTRANSACTION_ACTUAL_SIZE)]
    public class SubTransactionActualSizeQueryFilter : SizeMBToBytesQueryFilter
    {
        public SubTransactionActualSizeQueryFilter()
            :
                base("actualTransferSize", ElementProperties.SUBTRANSACTION_ACTUAL_SIZE)
        {
            PageGetter = new SubTransactionPageGetter(this);
        }
    }
}
