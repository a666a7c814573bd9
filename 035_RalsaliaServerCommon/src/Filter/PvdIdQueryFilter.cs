using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Numeric match on the desktop's own "id".
    /// </summary>
    [QueryFilterType(ElementProperties.PvdId)]
    public class PvdIdQueryFilter : NumericQueryFilter
    {
        public PvdIdQueryFilter()
            : base("id", ElementProperties.PvdId)
        {
            PageGetter = new PvdPageGetter(this);
        }
    }
}
