using System.Collections.Generic;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.StatisticsInfrastructure;
using Ralsalia.Common.Time;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.StatisticsInfrastructure
{
    /// <summary>
    /// Starts the statistics of a server process, when statistics are enabled: it sets up the
    /// framework that keeps them in the database and the timers that withdraw and flush them
    /// (every minute and every five minutes by default).
    /// </summary>
    public class StatisticsIgnition : IRecursiveTask
    {
        private readonly IServerCommonEnvironment environment;
        private readonly bool isManagement;
        private readonly List<IRecursiveTask> timers = new List<IRecursiveTask>();

        public StatisticsIgnition(IServerCommonEnvironment environment, bool isManagement)
        {
            this.environment = environment;
            this.isManagement = isManagement;
        }

        public void Start()
        {
            if (!ConfigEnvironment.GetConfigBool(ConfigParameter.StatisticsInfrastructureEnabled, true))
            {
                return;
            }
            var framework = new CommonServerStatisticsFramework(environment, isManagement, new DatabaseStatisticDal(environment));
            CommonServerStatisticsInfrastructure.InitInfrastructure(framework);
            timers.Add(new StatisticsTimer(environment.Scheduler, framework.OnStatisticsWithdrawTimerTick,
                ConfigParameter.StatisticsInfrastructureWithdrawTimerIntervalMs, 60000));
            timers.Add(new StatisticsTimer(environment.Scheduler, framework.OnBufferFlushTimerTick,
                ConfigParameter.StatisticsInfrastructureBufferFlushTimerIntervalMs, 300000));
            foreach (IRecursiveTask timer in timers)
            {
                timer.Start();
            }
        }

        public void Stop()
        {
            foreach (IRecursiveTask timer in timers)
            {
                timer.Stop();
            }
            timers.Clear();
            CommonServerStatisticsInfrastructure.DisposeInfrastructure();
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
