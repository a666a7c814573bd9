using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Shares "trnType" with the subtransaction type filter; only the field code differs.
    /// </summary>
    [QueryFilterType(ElementProperties.TransactionType)]
    public class TransactionTypeQueryFilter : NumericQueryFilter
    {
        public TransactionTypeQueryFilter() : base("trnType", ElementProperties.TransactionType)
        {
            PageGetter = new TransactionPageGetter(this);
        }
    }
}
