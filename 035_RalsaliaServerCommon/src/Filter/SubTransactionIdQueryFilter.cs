/*
 * Numeric sub-transaction filter on the "id" property, tagged SUBTRANSACTION_ID, paging through a
 * SubTransactionPageGetter bound to itself.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.SUBTRANSACTION_ID)]
    public class SubTransactionIdQueryFilter : NumericQueryFilter
    {
        public SubTransactionIdQueryFilter() : base("id", ElementProperties.SUBTRANSACTION_ID)
        {
            PageGetter = new SubTransactionPageGetter(this);
        }
    }
}
