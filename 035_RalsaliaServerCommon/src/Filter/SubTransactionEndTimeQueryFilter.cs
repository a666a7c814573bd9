/*
 * Date-time sub-transaction filter on the "endTime" property, tagged SUBTRANSACTION_END, whose
 * results page through a SubTransactionPageGetter.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.SUBTRANSACTION_END)]
    public class SubTransactionEndTimeQueryFilter : DateTimeQueryFilter
    {
        public SubTransactionEndTimeQueryFilter()
            :
                base("endTime", ElementProperties.SUBTRANSACTION_END)
        {
            PageGetter = new SubTransactionPageGetter(this);
        }
    }
}
