/*
 * Numeric transaction filter tagged TRANSACTION_SAVINGS that compares the "savingPercentage"
 * property and pages through a TransactionPageGetter.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.TRANSACTION_SAVINGS)]
    public class TransactionSavingsQueryFilter : NumericQueryFilter
    {
        public TransactionSavingsQueryFilter()
            : base("savingPercentage", ElementProperties.TRANSACTION_SAVINGS)
        {
            PageGetter = new TransactionPageGetter(this);
        }
    }
}
