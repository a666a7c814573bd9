/*
 * Date-time transaction filter on "startTime", tagged TRANSACTION_START, paging results through a
 * TransactionPageGetter built in its constructor.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.TRANSACTION_START)]
    public class TransactionStartTimeQueryFilter : DateTimeQueryFilter
    {
        public TransactionStartTimeQueryFilter():base("startTime",ElementProperties.TRANSACTION_START)
        {
             PageGetter = new TransactionPageGetter(this);
        }
    }
}
