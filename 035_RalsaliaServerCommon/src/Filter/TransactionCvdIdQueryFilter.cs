using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// The field code says Cvd, but the stored property is "pvdId".
    /// </summary>
    [QueryFilterType(ElementProperties.TransactionCvdId)]
    public class TransactionCvdIdQueryFilter : NumericQueryFilter
    {
        public TransactionCvdIdQueryFilter()
            : base("pvdId", ElementProperties.TransactionCvdId)
        {
            PageGetter = new TransactionPageGetter(this);
        }
    }
}
