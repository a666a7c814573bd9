/*
 * Date-time CVD filter tagged CVD_UPLOAD_TIME that compares the "lastUploadTime" property and
 * pages results through a PvdPageGetter.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.CVD_UPLOAD_TIME)]
    public class PvdUploadTimeQueryFilter : DateTimeQueryFilter
    {
        public PvdUploadTimeQueryFilter()
            : base("lastUploadTime", ElementProperties.CVD_UPLOAD_TIME)
        {
            PageGetter = new PvdPageGetter(this);
        }
    }
}
