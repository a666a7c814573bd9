using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Duration is handled by DurationQueryFilter over the stored "duration" property.
    /// </summary>
    [QueryFilterType(ElementProperties.TransactionDuration)]
    public class TransactionDurationQueryFilter : DurationQueryFilter
    {
        public TransactionDurationQueryFilter()
            : base("duration", ElementProperties.TransactionDuration)
        {
            PageGetter = new TransactionPageGetter(this);
        }
    }
}
