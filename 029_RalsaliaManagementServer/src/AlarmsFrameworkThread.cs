using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Time;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Management.Server.Services;

namespace Ralsalia.Management.Server
{
    /// <summary>
    /// Runs the alarms framework each period ("alarmsFrameworkPeriod") when
    /// "alarmsFrameworkActivated" is set: the CVDs of alarms left open are flagged on the first
    /// run; each alarm type then opens an alarm on a CVD for each new event its filter selects
    /// (one open alarm of a type per CVD), and the open alarms whose cause is gone are closed. A
    /// CVD is flagged while it has an open alarm.
    /// </summary>
    public class AlarmsFrameworkThread : SafeRecursiveTask
    {
        private static readonly Type[] AlarmTypes =
            {
                typeof(ClientNotEnoughDiskSpaceAlarm), typeof(VssAlarm), typeof(DownloadFailureAlarm), typeof(UploadFailureAlarm), typeof(BrCacheMalfunctionAlarm)
            };

        private readonly IAlarmEnvironment alarmEnvironment;
        private readonly IList<IAlarm> alarms;
        private bool openAlarmsFlagged;

        public AlarmsFrameworkThread(IServerCommonEnvironment environment)
            : this(environment.Scheduler, new AlarmEnvironment(environment))
        {
        }

        public AlarmsFrameworkThread(IScheduler scheduler, IAlarmEnvironment alarmEnvironment)
            : base(scheduler, ConfigParameter.AlarmsFrameworkPeriod, 300000L)
        {
            this.alarmEnvironment = alarmEnvironment;
            alarms = AlarmTypes.Select(alarmEnvironment.InstantiateAlarm).ToList();
            timer = Scheduler.Schedule(Run, "AlarmsFrameworkThread");
        }

        private void Run(ITimer t)
        {
            if (!ConfigEnvironment.GetConfigBool(ConfigParameter.AlarmsFrameworkActivated, false))
            {
                return;
            }
            if (!openAlarmsFlagged)
            {
                alarmEnvironment.TurnOnCvdAlarmForOpenAlarms();
                openAlarmsFlagged = true;
            }
            OpenAlarms();
            CloseAlarms();
        }

        private void OpenAlarms()
        {
            DateTime? newest = null;
            foreach (IAlarm alarm in alarms)
            {
                foreach (Event e in alarmEnvironment.GetNewEvents(new[] { alarm.GetEventFilter() }))
                {
                    newest = newest.HasValue && newest.Value > e.LastTime ? newest : e.LastTime;
                    PvdId cvdId = e.CvdId;
                    if (cvdId == null || alarmEnvironment.AlarmAlreadyOpenedFor(alarm.Type, cvdId))
                    {
                        continue;
                    }
                    Alarm opened = alarm.HandleEventAndCreateAlarm(cvdId, e);
                    if (opened != null)
                    {
                        alarmEnvironment.AddAlarm(opened);
                        alarmEnvironment.TriggerAlarm(new[] { cvdId }, true);
                    }
                }
            }
            if (newest.HasValue)
            {
                alarmEnvironment.SetLastProcessedEventTime(newest.Value);
            }
        }

        private void CloseAlarms()
        {
            IList<Alarm> open = alarmEnvironment.GetAllOpenAlarms().ToList();
            var closed = new List<Alarm>();
            foreach (Alarm alarm in open)
            {
                IAlarm handler = alarms.FirstOrDefault(a => a.Type == alarm.AlarmType);
                Alarm result = handler == null ? null : handler.CloseIfNeeded(alarm);
                if (result != null && result.CloseTime.HasValue)
                {
                    closed.Add(result);
                }
            }
            if (closed.Count == 0)
            {
                return;
            }
            alarmEnvironment.CloseAlarms(closed);
            var stillOpen = new HashSet<long>(open.Except(closed).Select(a => a.PvdId.Id));
            alarmEnvironment.TriggerAlarm(closed.Select(a => a.PvdId).Where(id => !stillOpen.Contains(id.Id)).GroupBy(id => id.Id).Select(g => g.First()).ToList(), false);
        }
    }
}
