using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Transaction end time; shares the "endTime" path with the subtransaction filter.
    /// </summary>
    [QueryFilterType(ElementProperties.TransactionEndTime)]
    public class TransactionEndTimeQueryFilter : DateTimeQueryFilter
    {
        public TransactionEndTimeQueryFilter() : base("endTime", ElementProperties.TransactionEndTime)
        {
            PageGetter = new TransactionPageGetter(this);
        }
    }
}
