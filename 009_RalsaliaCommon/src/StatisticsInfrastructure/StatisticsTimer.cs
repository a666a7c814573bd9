/*
 * Runs a given action on a periodic timer whose period comes from config through
 * SafeRecursiveTask. The constructor creates the timer through the wrapping Scheduler and then
 * pushes the first run back: with disrepancyInterval 2000 the first due time is 7000 ms, and later
 * runs follow the configured period.
 */
using System;
using Ralsalia.Common.Time;

namespace Ralsalia.Common.StatisticsInfrastructure
{
    public class StatisticsTimer : SafeRecursiveTask
    {
        private readonly Action action;

        public StatisticsTimer(IScheduler scheduler, Action action, string periodConfigName, long defaultPeriodLength)
            : this(scheduler, action, periodConfigName, defaultPeriodLength, 0)
        {
        }

        public StatisticsTimer(IScheduler scheduler, Action action, string periodConfigName, long defaultPeriodLength, long disrepancyInterval)
            : base(scheduler, periodConfigName, defaultPeriodLength)
        {
            this.action = action;
            timer = Scheduler.Schedule(Tick, "OnStatisticsTimerTick");
            timer.DueTime = TimeSpan.FromMilliseconds(disrepancyInterval + 5000);
        }


        private void Tick(ITimer aTimer)
        {
            action.Invoke();
        }
    }
}
