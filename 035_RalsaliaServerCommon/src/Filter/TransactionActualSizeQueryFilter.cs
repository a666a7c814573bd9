using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Same "actualTransferSize" path as subtransactions, also handled by the size filter.
    /// </summary>
    [QueryFilterType(ElementProperties.TransactionActualSize)]
    public class TransactionActualSizeQueryFilter : SizeMBToBytesQueryFilter
    {
        public TransactionActualSizeQueryFilter()
            : base("actualTransferSize", ElementProperties.TransactionActualSize)
        {
            PageGetter = new TransactionPageGetter(this);
        }
    }
}
