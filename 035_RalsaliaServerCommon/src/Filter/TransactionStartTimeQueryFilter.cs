using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Same "startTime" path as the subtransaction filter; only the field code and page getter
    /// differ.
    /// </summary>
    [QueryFilterType(ElementProperties.TransactionStartTime)]
    public class TransactionStartTimeQueryFilter : DateTimeQueryFilter
    {
        public TransactionStartTimeQueryFilter():base("startTime",ElementProperties.TransactionStartTime)
        {
             PageGetter = new TransactionPageGetter(this);
        }
    }
}
