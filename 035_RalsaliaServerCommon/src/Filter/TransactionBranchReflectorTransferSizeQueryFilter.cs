using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Reads "reflectorActualTransferSize" through the size filter rather than as a plain number.
    /// </summary>
    [QueryFilterType(ElementProperties.TransactionBranchReflectorTransferSize)]
    public class TransactionBranchReflectorTransferSizeQueryFilter : SizeMBToBytesQueryFilter
    {
        public TransactionBranchReflectorTransferSizeQueryFilter()
            :
                base("reflectorActualTransferSize", ElementProperties.TransactionBranchReflectorTransferSize)
        {
            PageGetter = new TransactionPageGetter(this);
        }
    }
}
