/*
 * Numeric sub-transaction filter tagged SUBTRANSACTION_STATUS that compares the "trnStatus"
 * property and pages through a SubTransactionPageGetter.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.SUBTRANSACTION_STATUS)]
    public class SubTransactionStatusQueryFilter : NumericQueryFilter
    {
        public SubTransactionStatusQueryFilter()
            :
                base("trnStatus", ElementProperties.SUBTRANSACTION_STATUS)
        {
            PageGetter = new SubTransactionPageGetter(this);
        }
    }
}
