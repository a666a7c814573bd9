/*
 * Numeric audit-event filter tagged AUDITEVENT_DEVICE_ID that compares the "containerId" property
 * and pages results through an AuditEventPageGetter bound to itself.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.AUDITEVENT_DEVICE_ID)]
    public class AuditEventDeviceIdQueryFilter : NumericQueryFilter
    {
        public AuditEventDeviceIdQueryFilter()
            : base("containerId", ElementProperties.AUDITEVENT_DEVICE_ID)
        {
            PageGetter = new AuditEventPageGetter(this);
        }
    }
}
