using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// This data size goes through the size filter; its file-count counterpart is plain numeric.
    /// </summary>
    [QueryFilterType(ElementProperties.TransactionPostDedupDataSize)]
    public class TransactionPostDedupDataSizeQueryFilter : SizeMBToBytesQueryFilter
    {
        public TransactionPostDedupDataSizeQueryFilter()
            : base("postDedupDataSize", ElementProperties.TransactionPostDedupDataSize)
        {
            PageGetter = new TransactionPageGetter(this);
        }
    }
}
