using System;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Events;
using Ralsalia.Common.Time;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Management.Server
{
    /// <summary>
    /// Prunes the database each period ("prunerRescheduleInterval", an hour by default): events,
    /// debug events, IOPS samples, statistics and transactions older than their settings' ages in
    /// minutes. A kind whose age is not set is kept.
    /// </summary>
    public class Pruner : SafeRecursiveTask
    {
        private readonly IServerCommonEnvironment environment;

        public Pruner(IServerCommonEnvironment environment)
            : base(environment.Scheduler, ConfigParameter.PrunerRescheduleInterval, 3600000L)
        {
            this.environment = environment;
            timer = Scheduler.Schedule(Run, "Pruner");
        }

        private DateTime Before(string ageInMinutes, DateTime now)
        {
            long minutes = ConfigEnvironment.GetConfigNumericLong(ageInMinutes, 0);
            return minutes > 0 ? now.AddMinutes(-minutes) : DateTime.MinValue;
        }

        private void Run(ITimer t)
        {
            DateTime now = environment.TimeService.UtcNow;
            var operations = environment.ManagementStorageOperations;
            environment.Storage.RunUpdate(session =>
                {
                    operations.PruneEvents(session, Before(ConfigParameter.PruneEventsInterval, now));
                    operations.PruneEvents(session, Before(ConfigParameter.PruneDebugEventsInterval, now), EventSeverity.Detailed);
                    operations.PruneIopsStat(session, Before(ConfigParameter.PruneIopsStatInterval, now));
                    operations.PruneStatistics(session, Before(ConfigParameter.PruneStatisticsInterval, now));
                    operations.PruneTransactions(session, Before(ConfigParameter.PruneSubTransactions, now),
                                                 Before(ConfigParameter.PruneSteadyStateTransactions, now),
                                                 Before(ConfigParameter.PruneUpdateBiTransactions, now),
                                                 Before(ConfigParameter.PruneAllTransactions, now));
                });
        }
    }
}
