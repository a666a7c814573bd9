using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Shares "trnType" with TransactionTypeQueryFilter; only the field code and page getter
    /// differ.
    /// </summary>
    [QueryFilterType(ElementProperties.SubTransactionType)]
    public class SubTransactionTypeQueryFilter : NumericQueryFilter
    {
        public SubTransactionTypeQueryFilter()
            :
                base("trnType", ElementProperties.SubTransactionType)
        {
            PageGetter = new SubTransactionPageGetter(this);
        }
    }
}
