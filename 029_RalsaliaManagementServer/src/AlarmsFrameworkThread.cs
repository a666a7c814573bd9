using System;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Time;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Management.Server
{
    /// <summary>
    /// Runs the alarms framework each period ("alarmsFrameworkPeriod") when
    /// "alarmsFrameworkActivated" is set. The framework's environment and alarm types
    /// (IAlarmEnvironment, IAlarm) are not part of this build, so an activated run fails, and is
    /// logged, each period.
    /// </summary>
    public class AlarmsFrameworkThread : SafeRecursiveTask
    {
        public AlarmsFrameworkThread(IServerCommonEnvironment environment)
            : base(environment.Scheduler, ConfigParameter.AlarmsFrameworkPeriod, 300000L)
        {
            timer = Scheduler.Schedule(Run, "AlarmsFrameworkThread");
        }

        private void Run(ITimer t)
        {
            if (ConfigEnvironment.GetConfigBool(ConfigParameter.AlarmsFrameworkActivated, false))
            {
                throw new NotSupportedException("The alarms framework is not part of this build");
            }
        }
    }
}
