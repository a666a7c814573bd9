/*
 * Numeric audit-event filter on the "cvdId" property, tagged AUDITEVENT_CVD_ID, whose constructor
 * binds an AuditEventPageGetter to the new instance.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.AUDITEVENT_CVD_ID)]
    public class AuditEventCvdIdQueryFilter : NumericQueryFilter
    {
        public AuditEventCvdIdQueryFilter() : base("cvdId", ElementProperties.AUDITEVENT_CVD_ID)
        {
            PageGetter = new AuditEventPageGetter(this);
        }
    }
}
