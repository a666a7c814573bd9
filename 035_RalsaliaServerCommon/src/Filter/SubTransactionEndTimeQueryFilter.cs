using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Uses "endTime", the same property name the transaction end-time filter uses.
    /// </summary>
    [QueryFilterType(ElementProperties.SubTransactionEndTime)]
    public class SubTransactionEndTimeQueryFilter : DateTimeQueryFilter
    {
        public SubTransactionEndTimeQueryFilter()
            :
                base("endTime", ElementProperties.SubTransactionEndTime)
        {
            PageGetter = new SubTransactionPageGetter(this);
        }
    }
}
