using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// The field path starts with a capital letter, and NHibernate is case-sensitive, so it must
    /// match as written.
    /// </summary>
    [QueryFilterType(ElementProperties.ElementDownloadOnlyCvdStatus)]
    public class DownloadOnlyCvdStatusQueryFilter : NumericQueryFilter
    {
        public DownloadOnlyCvdStatusQueryFilter() : base("MigrationDownloadOnlyStatus", ElementProperties.ElementDownloadOnlyCvdStatus) { PageGetter = new DownloadOnlyCvdStatusGetter(this); }
    }
}
