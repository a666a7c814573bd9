/*
 * Filter tagged CVD_SIZE that hands the "pvdByteCount" path to SizeMBToBytesQueryFilter and pages
 * CVD results through a PvdPageGetter.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.CVD_SIZE)]
    public class PvdByteCountQueryFilter : SizeMBToBytesQueryFilter
    {
        public PvdByteCountQueryFilter()
            : base("pvdByteCount", ElementProperties.CVD_SIZE)
        {
            PageGetter = new PvdPageGetter(this);
        }
    }
}
