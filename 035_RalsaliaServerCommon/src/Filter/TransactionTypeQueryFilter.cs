/*
 * Numeric transaction filter on "trnType", tagged TRANSACTION_TYPE, paging results through a
 * TransactionPageGetter.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.TRANSACTION_TYPE)]
    public class TransactionTypeQueryFilter : NumericQueryFilter
    {
        public TransactionTypeQueryFilter() : base("trnType", ElementProperties.TRANSACTION_TYPE)
        {
            PageGetter = new TransactionPageGetter(this);
        }
    }
}
