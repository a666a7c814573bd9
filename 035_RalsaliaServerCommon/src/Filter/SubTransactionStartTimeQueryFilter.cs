/*
 * Date-time sub-transaction filter on "startTime", tagged SUBTRANSACTION_START, with a
 * SubTransactionPageGetter built around the instance in its constructor.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.SUBTRANSACTION_START)]
    public class SubTransactionStartTimeQueryFilter : DateTimeQueryFilter
    {
        public SubTransactionStartTimeQueryFilter()
            :
                base("startTime", ElementProperties.SUBTRANSACTION_START)
        {
            PageGetter = new SubTransactionPageGetter(this);
        }
    }
}
