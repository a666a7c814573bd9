using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Text match on the desktop's "name" property.
    /// </summary>
    [QueryFilterType(ElementProperties.PvdName)]
    public class PvdNameQueryFilter : StringQueryFilter
    {
        public PvdNameQueryFilter()
            : base("name", ElementProperties.PvdName)
        {
            PageGetter = new PvdPageGetter(this);
        }
    }
}
