using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// File counts are plain numbers, unlike the byte sizes handled by SizeMBToBytesQueryFilter.
    /// </summary>
    [QueryFilterType(ElementProperties.TransactionTotalFileCount)]
    public class TransactionTotalFileCountQueryFilter : NumericQueryFilter
    {
        public TransactionTotalFileCountQueryFilter()
            : base("totalFileCount", ElementProperties.TransactionTotalFileCount)
        {
            PageGetter = new TransactionPageGetter(this);
        }
    }
}
