using System;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Entities;

namespace Ralsalia.Server.Common.Management.Server.Services
{
    /// <summary>
    /// An alarm of one type on a CVD: opened by an event its filter selects, on a CVD that is
    /// neither removed nor archived, described by its description code; closed when the CVD is
    /// removed or archived, or for the reason the alarm's own check gives.
    /// </summary>
    public abstract class AlarmBase : IAlarm
    {
        protected IAlarmEnvironment Environment { get; private set; }

        public abstract int Type { get; }

        protected abstract ServerEventMinorCode Description { get; }

        public abstract EventFilter GetEventFilter();

        /// <summary>
        /// The reason the alarm's cause is gone, or null while it stays.
        /// </summary>
        protected abstract ServerEventMinorCode? CloseReason(Alarm alarm, Pvd cvd);

        public void SetAlarmEnvironment(IAlarmEnvironment environment)
        {
            Environment = environment;
        }

        public Alarm HandleEventAndCreateAlarm(PvdId cvdId, Event evnt)
        {
            if (Environment.PvdDeletedOrArchived(Environment.GetCvd(cvdId)))
            {
                return null;
            }
            return new Alarm
                {
                    PvdId = cvdId,
                    AlarmType = Type,
                    OpenTime = evnt.LastTime,
                    Details = Environment.CreateAlarmDetails(evnt),
                    Description = new LongDescriptionCode { Id = (long)Description }
                };
        }

        public Alarm CloseIfNeeded(Alarm alarm)
        {
            Pvd cvd = Environment.GetCvdWithContainer(alarm.PvdId);
            ServerEventMinorCode? reason = cvd == null || cvd.PendingRemoval
                ? ServerEventMinorCode.ALARM_BASIC_CVD_DELETED_CLOSEREASON
                : cvd.ArchiveDate != null ? ServerEventMinorCode.ALARM_BASIC_ARCHIVED_CLOSEREASON : CloseReason(alarm, cvd);
            if (reason.HasValue)
            {
                alarm.CloseTime = DateTime.UtcNow;
                alarm.CloseReason = new LongDescriptionCode { Id = (long)reason.Value };
            }
            return alarm;
        }
    }
}
