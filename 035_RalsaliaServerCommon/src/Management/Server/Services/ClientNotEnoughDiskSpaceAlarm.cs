using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Server.Common.Management.Server.Services
{
    /// <summary>
    /// A device reported too little disk space for its download or upload; the alarm closes when
    /// a transfer of the CVD goes on again, or when none is left to do.
    /// </summary>
    public class ClientNotEnoughDiskSpaceAlarm : AlarmBase
    {
        public override int Type
        {
            get { return (int)AlarmType.ClientNotEnoughDiskSpaceAlarm; }
        }

        protected override ServerEventMinorCode Description
        {
            get { return ServerEventMinorCode.ALARM_NOT_ENOUGH_DISK_SPACE_DESCRIPTION; }
        }

        public override EventFilter GetEventFilter()
        {
            return new EventFilter(EventType.Clients, (long)EventCodes.MajorCode.NOT_ENOUGH_DISK_SPACE);
        }

        protected override ServerEventMinorCode? CloseReason(Alarm alarm, Pvd cvd)
        {
            if (Environment.DownloadTransactionProgressed(alarm) || Environment.UploadTransactionProgressed(alarm))
            {
                return ServerEventMinorCode.ALARM_NOT_ENOUGH_DISK_SPACE_OPERATION_CONTINUED_CLOSEREASON;
            }
            if (!Environment.PvdHasPendingDownloadOperation(cvd.PvdId) && Environment.GetLastPendingUploadSubTransaction(cvd.PvdId) == null)
            {
                return ServerEventMinorCode.ALARM_NOT_ENOUGH_DISK_SPACE_OPERATION_CANCELED_CLOSEREASON;
            }
            return null;
        }
    }
}
