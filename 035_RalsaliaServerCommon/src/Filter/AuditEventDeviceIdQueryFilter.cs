using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// The device id is stored in the audit event's "containerId" property.
    /// </summary>
    [QueryFilterType(ElementProperties.AuditEventDeviceId)]
    public class AuditEventDeviceIdQueryFilter : NumericQueryFilter
    {
        public AuditEventDeviceIdQueryFilter()
            : base("containerId", ElementProperties.AuditEventDeviceId)
        {
            PageGetter = new AuditEventPageGetter(this);
        }
    }
}
