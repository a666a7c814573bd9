/*
 * Numeric CVD filter on the "id" property, tagged CVD_ID, paging results through a PvdPageGetter.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.CVD_ID)]
    public class PvdIdQueryFilter : NumericQueryFilter
    {
        public PvdIdQueryFilter()
            : base("id", ElementProperties.CVD_ID)
        {
            PageGetter = new PvdPageGetter(this);
        }
    }
}
