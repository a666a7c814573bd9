/*
 * Transaction filter tagged TRANSACTION_CVD_NAME that gives TwoFieldSearchSortQueryFilter two
 * paths, "cvdName.ordinal" and "cvdName.name", and pages through a TransactionPageGetter.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.TRANSACTION_CVD_NAME)]
    public class TransactionCvdNameQueryFilter : TwoFieldSearchSortQueryFilter
    {
        public TransactionCvdNameQueryFilter() : base("cvdName.ordinal", "cvdName.name", ElementProperties.TRANSACTION_CVD_NAME)
        {
            PageGetter = new TransactionPageGetter(this);
        }
    }
}
