using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Server.Common.Management.Server.Services
{
    /// <summary>
    /// A device could not take its volume snapshot (VSS); the alarm closes once an upload of the
    /// CVD succeeds after it, which takes a snapshot.
    /// </summary>
    public class VssAlarm : AlarmBase
    {
        public override int Type
        {
            get { return (int)AlarmType.VssAlarm; }
        }

        protected override ServerEventMinorCode Description
        {
            get { return ServerEventMinorCode.ALARM_VSS_FAILED_TO_FIX_VSS_DESCRIPTION; }
        }

        public override EventFilter GetEventFilter()
        {
            return new EventFilter(EventType.Clients, (long)EventCodes.MajorCode.VSS_FAILURE, (long)EventCodes.MajorCode.VSS_VALIDATION_ERROR);
        }

        protected override ServerEventMinorCode? CloseReason(Alarm alarm, Pvd cvd)
        {
            return Environment.HasSucccesfulUploadTransactionAfter(cvd.PvdId, alarm.OpenTime)
                ? ServerEventMinorCode.ALARM_VSS_TAKEN_CLOSEREASON
                : (ServerEventMinorCode?)null;
        }
    }
}
