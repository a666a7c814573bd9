/*
 * Date-time audit-event filter on the "time" property, tagged AUDITEVENT_TIME, with an
 * AuditEventPageGetter created around the instance.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.AUDITEVENT_TIME)]
    public class AuditEventTimeQueryFilter : DateTimeQueryFilter
    {
        public AuditEventTimeQueryFilter()
            : base("time", ElementProperties.AUDITEVENT_TIME)
        {
            PageGetter = new AuditEventPageGetter(this);
        }
    }
}
