/*
 * Duration filter on the transaction's "duration" property, tagged TRANSACTION_DURATION, with a
 * TransactionPageGetter bound to the instance.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.TRANSACTION_DURATION)]
    public class TransactionDurationQueryFilter : DurationQueryFilter
    {
        public TransactionDurationQueryFilter()
            : base("duration", ElementProperties.TRANSACTION_DURATION)
        {
            PageGetter = new TransactionPageGetter(this);
        }
    }
}
