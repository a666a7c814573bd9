/*
 * Numeric CVD filter tagged CVD_FILE_COUNT that compares the "pvdFileCount" property and pages
 * through a PvdPageGetter.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.CVD_FILE_COUNT)]
    public class PvdFileCountQueryFilter : NumericQueryFilter
    {
        public PvdFileCountQueryFilter()
            : base("pvdFileCount", ElementProperties.CVD_FILE_COUNT)
        {
            PageGetter = new PvdPageGetter(this);
        }
    }
}
