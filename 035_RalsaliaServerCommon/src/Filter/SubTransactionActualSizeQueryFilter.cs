using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Compares against "actualTransferSize" through the size filter, not as a plain number.
    /// </summary>
    [QueryFilterType(ElementProperties.SubTransactionActualSize)]
    public class SubTransactionActualSizeQueryFilter : SizeMBToBytesQueryFilter
    {
        public SubTransactionActualSizeQueryFilter()
            :
                base("actualTransferSize", ElementProperties.SubTransactionActualSize)
        {
            PageGetter = new SubTransactionPageGetter(this);
        }
    }
}
