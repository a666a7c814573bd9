/*
 * Declares a numeric filter on the MigrationDownloadOnlyStatus field, tagged CVD_DOWNLOAD_STATUS
 * and paged through a DownloadOnlyCvdStatusGetter built around the filter.
 */
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.CVD_DOWNLOAD_STATUS)]
    public class DownloadOnlyCvdStatusQueryFilter : NumericQueryFilter
    {
        public DownloadOnlyCvdStatusQueryFilter() : base("MigrationDownloadOnlyStatus", ElementProperties.CVD_DOWNLOAD_STATUS) { PageGetter = new DownloadOnlyCvdStatusGetter(this); }
    }
}
