namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Pages download-only migration status rows in the order of the filter it serves.
    /// </summary>
    public class DownloadOnlyCvdStatusGetter : QueryPageGetter
    {
        public DownloadOnlyCvdStatusGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
