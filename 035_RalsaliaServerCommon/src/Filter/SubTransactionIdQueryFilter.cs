using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Numeric match on the subtransaction's own "id" property.
    /// </summary>
    [QueryFilterType(ElementProperties.SubTransactionId)]
    public class SubTransactionIdQueryFilter : NumericQueryFilter
    {
        public SubTransactionIdQueryFilter() : base("id", ElementProperties.SubTransactionId)
        {
            PageGetter = new SubTransactionPageGetter(this);
        }
    }
}
