using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Services
{
    /// <summary>
    /// The cache of a branch reflector (the device of the CVD) stopped working; the alarm closes
    /// when the administrator disables the branch reflector or configures it again.
    /// </summary>
    public class BrCacheMalfunctionAlarm : AlarmBase
    {
        public override int Type
        {
            get { return (int)AlarmType.BrCacheMalfunctionAlarm; }
        }

        protected override ServerEventMinorCode Description
        {
            get { return ServerEventMinorCode.ALARM_BRANCH_REFLECTOR_CACHE_DESCRIPTION; }
        }

        public override EventFilter GetEventFilter()
        {
            return new EventFilter(EventType.Server, (long)ServerEventMajorCode.PROXY_CACHE_MALFUNCTION);
        }

        protected override ServerEventMinorCode? CloseReason(Alarm alarm, Pvd cvd)
        {
            if (Environment.GetCvdAuditEventsAfter(cvd.PvdId, alarm.OpenTime, new AuditOperationCode { Id = (long)AuditEventCodes.DISABLE_PROXY }).Count > 0)
            {
                return ServerEventMinorCode.ALARM_BRANCH_REFLECTOR_CACHE_BRANCH_REFLECTOR_DISABLED_CLOSEREASON;
            }
            if (Environment.GetCvdAuditEventsAfter(cvd.PvdId, alarm.OpenTime, new AuditOperationCode { Id = (long)AuditEventCodes.CONFIGURE_PROXY }).Count > 0)
            {
                return ServerEventMinorCode.ALARM_BRANCH_REFLECTOR_CACHE_BRANCH_REFLECTOR_CONFIGURED_CLOSEREASON;
            }
            return null;
        }
    }
}
