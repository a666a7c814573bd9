using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Text match on the audit event's "details" property.
    /// </summary>
    [QueryFilterType(ElementProperties.AuditEventDetails)]
    public class AuditEventDetailsQueryFilter : StringQueryFilter
    {
        public AuditEventDetailsQueryFilter()
            : base("details", ElementProperties.AuditEventDetails)
        {
            PageGetter = new AuditEventPageGetter(this);
        }
    }
}
