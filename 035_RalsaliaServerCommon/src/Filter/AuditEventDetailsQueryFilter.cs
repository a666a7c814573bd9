/*
 * String audit-event filter on the "details" property, tagged AUDITEVENT_DETAILS, with an
 * AuditEventPageGetter built around the instance in its constructor.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.AUDITEVENT_DETAILS)]
    public class AuditEventDetailsQueryFilter : StringQueryFilter
    {
        public AuditEventDetailsQueryFilter()
            : base("details", ElementProperties.AUDITEVENT_DETAILS)
        {
            PageGetter = new AuditEventPageGetter(this);
        }
    }
}
