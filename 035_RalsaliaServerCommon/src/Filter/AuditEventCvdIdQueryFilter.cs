using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Numeric match on the audit event's "cvdId" property.
    /// </summary>
    [QueryFilterType(ElementProperties.AuditEventCvdId)]
    public class AuditEventCvdIdQueryFilter : NumericQueryFilter
    {
        public AuditEventCvdIdQueryFilter() : base("cvdId", ElementProperties.AuditEventCvdId)
        {
            PageGetter = new AuditEventPageGetter(this);
        }
    }
}
