/*
 * Numeric transaction filter tagged TRANSACTION_CVD_ID that compares the transaction's "pvdId"
 * property and pages through a TransactionPageGetter.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.TRANSACTION_CVD_ID)]
    public class TransactionCvdIdQueryFilter : NumericQueryFilter
    {
        public TransactionCvdIdQueryFilter()
            : base("pvdId", ElementProperties.TRANSACTION_CVD_ID)
        {
            PageGetter = new TransactionPageGetter(this);
        }
    }
}
