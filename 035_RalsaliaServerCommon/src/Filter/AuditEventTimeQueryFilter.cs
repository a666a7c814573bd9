using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Date filter over the audit event's "time" property.
    /// </summary>
    [QueryFilterType(ElementProperties.AuditEventTime)]
    public class AuditEventTimeQueryFilter : DateTimeQueryFilter
    {
        public AuditEventTimeQueryFilter()
            : base("time", ElementProperties.AuditEventTime)
        {
            PageGetter = new AuditEventPageGetter(this);
        }
    }
}
