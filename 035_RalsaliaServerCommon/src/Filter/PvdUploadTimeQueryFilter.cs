using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Date filter over the desktop's "lastUploadTime" property.
    /// </summary>
    [QueryFilterType(ElementProperties.PvdLastUploadTime)]
    public class PvdUploadTimeQueryFilter : DateTimeQueryFilter
    {
        public PvdUploadTimeQueryFilter()
            : base("lastUploadTime", ElementProperties.PvdLastUploadTime)
        {
            PageGetter = new PvdPageGetter(this);
        }
    }
}
