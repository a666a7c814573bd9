using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Reads "preLzTransferSize" through the size filter, like the other transfer sizes.
    /// </summary>
    [QueryFilterType(ElementProperties.TransactionPreLzTransferSize)]
    public class TransactionPreLzTransferSizeQueryFilter : SizeMBToBytesQueryFilter
    {
        public TransactionPreLzTransferSizeQueryFilter()
            : base("preLzTransferSize", ElementProperties.TransactionPreLzTransferSize)
        {
            PageGetter = new TransactionPageGetter(this);
        }
    }
}
