using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Status is compared as a number on "trnStatus", the same path transactions use.
    /// </summary>
    [QueryFilterType(ElementProperties.SubTransactionStatus)]
    public class SubTransactionStatusQueryFilter : NumericQueryFilter
    {
        public SubTransactionStatusQueryFilter()
            :
                base("trnStatus", ElementProperties.SubTransactionStatus)
        {
            PageGetter = new SubTransactionPageGetter(this);
        }
    }
}
