/*
 * Numeric sub-transaction filter tagged SUBTRANSACTION_TYPE that compares the "trnType" property
 * and pages through a SubTransactionPageGetter.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.SUBTRANSACTION_TYPE)]
    public class SubTransactionTypeQueryFilter : NumericQueryFilter
    {
        public SubTransactionTypeQueryFilter()
            :
                base("trnType", ElementProperties.SUBTRANSACTION_TYPE)
        {
            PageGetter = new SubTransactionPageGetter(this);
        }
    }
}
