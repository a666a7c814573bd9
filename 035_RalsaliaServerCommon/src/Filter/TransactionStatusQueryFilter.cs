/*
 * Numeric transaction filter tagged TRANSACTION_STATUS that compares the "trnStatus" property and
 * pages through a TransactionPageGetter.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.TRANSACTION_STATUS)]
    public class TransactionStatusQueryFilter : NumericQueryFilter
    {
        public TransactionStatusQueryFilter()
            : base("trnStatus", ElementProperties.TRANSACTION_STATUS)
        {
            PageGetter = new TransactionPageGetter(this);
        }
    }
}
