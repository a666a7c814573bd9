using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Same "startTime" path as the transaction filter; only the field code and page getter differ.
    /// </summary>
    [QueryFilterType(ElementProperties.SubTransactionStartTime)]
    public class SubTransactionStartTimeQueryFilter : DateTimeQueryFilter
    {
        public SubTransactionStartTimeQueryFilter()
            :
                base("startTime", ElementProperties.SubTransactionStartTime)
        {
            PageGetter = new SubTransactionPageGetter(this);
        }
    }
}
