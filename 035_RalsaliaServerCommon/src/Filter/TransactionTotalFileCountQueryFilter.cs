/*
 * Numeric transaction filter tagged TRANSACTION_TOTAL_FILE_COUNT that compares the
 * "totalFileCount" property and pages through a TransactionPageGetter.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.TRANSACTION_TOTAL_FILE_COUNT)]
    public class TransactionTotalFileCountQueryFilter : NumericQueryFilter
    {
        public TransactionTotalFileCountQueryFilter()
            : base("totalFileCount", ElementProperties.TRANSACTION_TOTAL_FILE_COUNT)
        {
            PageGetter = new TransactionPageGetter(this);
        }
    }
}
