using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Numeric match on the audit event's own "id".
    /// </summary>
    [QueryFilterType(ElementProperties.AuditEventId)]
    public class AuditEventIdQueryFilter : NumericQueryFilter
    {
        public AuditEventIdQueryFilter()
            : base("id", ElementProperties.AuditEventId)
        {
            PageGetter = new AuditEventPageGetter(this);
        }
    }
}
