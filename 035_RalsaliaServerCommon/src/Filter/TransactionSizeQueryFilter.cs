using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// The class name says Size, but it is registered for TransactionTotalDataSize on
    /// "totalDataSize".
    /// </summary>
    [QueryFilterType(ElementProperties.TransactionTotalDataSize)]
    public class TransactionSizeQueryFilter : SizeMBToBytesQueryFilter
    {
        public TransactionSizeQueryFilter()
            : base("totalDataSize", ElementProperties.TransactionTotalDataSize)
        {
            PageGetter = new TransactionPageGetter(this);
        }
    }
}
