namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Pages audit events in the order of the filter it serves.
    /// </summary>
    public class AuditEventPageGetter : QueryPageGetter
    {
        public AuditEventPageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
