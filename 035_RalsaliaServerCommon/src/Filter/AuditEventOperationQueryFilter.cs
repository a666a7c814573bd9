/*
 * String filter tagged AUDITEVENT_OPERATION that matches the nested "operation.value" path of an
 * audit event and pages through an AuditEventPageGetter.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.AUDITEVENT_OPERATION)]
    public class AuditEventOperationQueryFilter : StringQueryFilter
    {
        public AuditEventOperationQueryFilter()
            : base("operation.value", ElementProperties.AUDITEVENT_OPERATION)
        {
            PageGetter = new AuditEventPageGetter(this);
        }
    }
}
