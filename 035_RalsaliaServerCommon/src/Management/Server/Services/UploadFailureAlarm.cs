using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Server.Common.Management.Server.Services
{
    /// <summary>
    /// A device failed to upload to its CVD; the alarm closes once an upload succeeds after it.
    /// </summary>
    public class UploadFailureAlarm : AlarmBase
    {
        public override int Type
        {
            get { return (int)AlarmType.UploadFailureAlarm; }
        }

        protected override ServerEventMinorCode Description
        {
            get { return ServerEventMinorCode.ALARM_UPLOAD_FAILURE_DESCRIPTION; }
        }

        public override EventFilter GetEventFilter()
        {
            return new EventFilter(EventType.Clients, (long)EventCodes.MajorCode.FAILED_TO_UPLOAD);
        }

        protected override ServerEventMinorCode? CloseReason(Alarm alarm, Pvd cvd)
        {
            return Environment.HasSucccesfulUploadTransactionAfter(cvd.PvdId, alarm.OpenTime)
                ? ServerEventMinorCode.ALARM_UPLOAD_SUCCEEDED_CLOSEREASON
                : (ServerEventMinorCode?)null;
        }
    }
}
