/*
 * String CVD filter on the "name" property, tagged CVD_NAME, with a PvdPageGetter bound to the
 * instance in its constructor.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.CVD_NAME)]
    public class PvdNameQueryFilter : StringQueryFilter
    {
        public PvdNameQueryFilter()
            : base("name", ElementProperties.CVD_NAME)
        {
            PageGetter = new PvdPageGetter(this);
        }
    }
}
