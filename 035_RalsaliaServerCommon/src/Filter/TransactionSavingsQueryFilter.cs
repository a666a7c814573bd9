using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// The savings percentage is compared as a plain number on "savingPercentage".
    /// </summary>
    [QueryFilterType(ElementProperties.TransactionSavingsPercentage)]
    public class TransactionSavingsQueryFilter : NumericQueryFilter
    {
        public TransactionSavingsQueryFilter()
            : base("savingPercentage", ElementProperties.TransactionSavingsPercentage)
        {
            PageGetter = new TransactionPageGetter(this);
        }
    }
}
