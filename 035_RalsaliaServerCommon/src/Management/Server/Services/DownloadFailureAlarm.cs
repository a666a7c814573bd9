using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Server.Common.Management.Server.Services
{
    /// <summary>
    /// A device failed to download its CVD or layers; the alarm closes once a download of the CVD
    /// succeeds after it, or when the CVD no longer waits for one.
    /// </summary>
    public class DownloadFailureAlarm : AlarmBase
    {
        public override int Type
        {
            get { return (int)AlarmType.DownloadFailureAlarm; }
        }

        protected override ServerEventMinorCode Description
        {
            get { return ServerEventMinorCode.ALARM_DOWNLOAD_FAILURE_DESCRIPTION; }
        }

        public override EventFilter GetEventFilter()
        {
            return new EventFilter(EventType.Clients, (long)EventCodes.MajorCode.FAILED_TO_DOWNLOAD);
        }

        protected override ServerEventMinorCode? CloseReason(Alarm alarm, Pvd cvd)
        {
            if (Environment.HasSucccesfulDownloadTransactionAfter(cvd.PvdId, alarm.OpenTime))
            {
                return ServerEventMinorCode.ALARM_DOWNLOAD_SUCCEEDED_CLOSEREASON;
            }
            return Environment.PvdHasPendingDownloadOperation(cvd.PvdId) ? (ServerEventMinorCode?)null : ServerEventMinorCode.ALARM_DOWNLOAD_CANCELED_CLOSEREASON;
        }
    }
}
