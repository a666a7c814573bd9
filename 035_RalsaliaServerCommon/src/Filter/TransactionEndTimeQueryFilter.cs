/*
 * Date-time transaction filter on "endTime", tagged TRANSACTION_END, paging results through a
 * TransactionPageGetter built in its constructor.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.TRANSACTION_END)]
    public class TransactionEndTimeQueryFilter : DateTimeQueryFilter
    {
        public TransactionEndTimeQueryFilter() : base("endTime", ElementProperties.TRANSACTION_END)
        {
            PageGetter = new TransactionPageGetter(this);
        }
    }
}
