using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// The base class gets two cvdName paths, ordinal then name, instead of a single property.
    /// </summary>
    [QueryFilterType(ElementProperties.TransactionCvdName)]
    public class TransactionCvdNameQueryFilter : TwoFieldSearchSortQueryFilter
    {
        public TransactionCvdNameQueryFilter() : base("cvdName.ordinal", "cvdName.name", ElementProperties.TransactionCvdName)
        {
            PageGetter = new TransactionPageGetter(this);
        }
    }
}
