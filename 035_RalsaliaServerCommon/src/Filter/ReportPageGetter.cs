namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Pages reports in the order of the filter it serves.
    /// </summary>
    public class ReportPageGetter : QueryPageGetter
    {
        public ReportPageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
