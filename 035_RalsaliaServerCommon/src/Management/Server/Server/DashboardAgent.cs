using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Time;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Management.Server.Server.License;

namespace Ralsalia.Server.Common.Management.Server.Server
{
    /// <summary>
    /// Gathers the dashboard's figures from the database each period ("dashboardRefreshInterval",
    /// in seconds) and hands out the last gathered ones: servers, devices by state, licensed
    /// devices, the share of CVDs uploaded within "protectedCvdStatisticThresholdDays" and their
    /// compliance, the events of the last day by severity, the devices downloading an update (in
    /// five 20% steps), running tasks, and the upload and download traffic of each of the last 24
    /// hours.
    /// </summary>
    public class DashboardAgent : SafeRecursiveTask, IDashboardAgent
    {
        private const int Hours = 24;
        private const int UpdateBuckets = 5;

        private readonly IServerCommonEnvironment environment;
        private readonly ILicenseManager licenseManager;
        private readonly object padlock = new object();
        private DashBoardInfo data;

        public DashboardAgent(IServerCommonEnvironment environment, ILicenseManager licenseManager)
            : base(environment.Scheduler, ConfigParameter.DashboardRefreshInterval, 60L, 1000L)
        {
            this.environment = environment;
            this.licenseManager = licenseManager;
            timer = Scheduler.Schedule(t => Refresh(), "DashboardAgent");
        }

        public int TotalServers()
        {
            return GetData().TotalServers;
        }

        public int ServersUp()
        {
            return GetData().ServersUp;
        }

        /// <summary>
        /// The figures of the last period; before the first period they are gathered at once.
        /// </summary>
        public DashBoardInfo GetData()
        {
            lock (padlock)
            {
                return data ?? Refresh();
            }
        }

        public DashBoardInfo Refresh()
        {
            DateTime now = DateTime.UtcNow;
            int thresholdDays = ConfigEnvironment.GetConfigNumericInt(ConfigParameter.ProtectedCvdStatisticThresholdDays, 30);
            DashBoardInfo info = environment.Storage.RunQuery(s => Gather(s, now, thresholdDays));
            info.LicenseType = licenseManager.LicenseType;
            info.LicenseExpiryDate = licenseManager.ExpirationDate;
            lock (padlock)
            {
                data = info;
            }
            return info;
        }

        private DashBoardInfo Gather(ISession session, DateTime now, int thresholdDays)
        {
            var info = new DashBoardInfo { LastUpdate = now };

            IList<ServerNode> servers = environment.CommonStorageOperations.GetServerList(session);
            info.TotalServers = servers.Count;
            info.ServersUp = servers.Count(s => s.Up == ServerNodeStatus.Up);

            IList<Container> devices = session.CreateCriteria(typeof(Container))
                                              .Add(Restrictions.Eq("rejected", false))
                                              .Add(Restrictions.Eq("obsolete", false))
                                              .List<Container>();
            info.DevicesOnline = devices.Count(d => d.PendingState == PendingState.NotPending && d.Attributes == ContainerState.Connected);
            info.DevicesOffline = devices.Count(d => d.PendingState == PendingState.NotPending && d.Attributes == ContainerState.Disconnected);
            info.PendingActivationDevices = devices.Count(d => d.PendingState == PendingState.PendingActivation);
            info.PendingRestoreDevices = devices.Count(d => d.PendingState == PendingState.PendingRestore);
            info.DevicesLicensed = environment.ManagementStorageOperations.CountLicensedCvds(session);

            int active = environment.ManagementStorageOperations.CountActiveCvds(session);
            int unprotected = environment.ManagementStorageOperations.CountUnprotectedCvds(session, thresholdDays);
            info.DataProtection = active == 0 ? 0 : 100.0 * (active - unprotected) / active;
            IList<Pvd> cvds = session.CreateCriteria(typeof(Pvd))
                                     .Add(Restrictions.Eq("pendingRemoval", false))
                                     .Add(Restrictions.IsNull("archiveDate"))
                                     .List<Pvd>();
            info.Compliance = cvds.Count == 0 ? 0 : cvds.Average(c => (double)c.Compliance);

            IList<Event> events = session.CreateCriteria(typeof(Event)).Add(Restrictions.Ge("lastTime", now.AddDays(-1))).List<Event>();
            info.ServerEventsCount = CountBySeverity(events, EventType.Server);
            info.ClientsEventsCount = CountBySeverity(events, EventType.Clients);

            var updates = new int[UpdateBuckets];
            foreach (Container device in devices.Where(d => d.DownloadTotalCount > 0 && d.DownloadTotalPercentage < 100))
            {
                updates[Math.Min(UpdateBuckets - 1, (int)Math.Max(0, device.DownloadTotalPercentage) * UpdateBuckets / 100)]++;
            }
            info.DesktopUpdates = updates;
            info.DesktopUpdatesTotalReady = devices.Count(d => d.DownloadTotalCount > 0 && d.DownloadTotalPercentage >= 100);

            info.RuningTasks = session.CreateCriteria(typeof(Task))
                                      .Add(Restrictions.Eq("statusCode", TaskStatusCode.Running))
                                      .Add(Restrictions.Eq("obsolete", false))
                                      .List<Task>().Count;

            DateTime firstHour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc).AddHours(1 - Hours);
            IList<DataTransaction> transactions = session.CreateCriteria(typeof(DataTransaction))
                                                         .Add(Restrictions.Ge("startTime", firstHour))
                                                         .List<DataTransaction>();
            info.UploadWanStat = Traffic(transactions.Where(t => IsUpload(t.TransactionType)), firstHour);
            info.DownloadWanStat = Traffic(transactions.Where(t => !IsUpload(t.TransactionType)), firstHour);
            return info;
        }

        private static bool IsUpload(TransactionType type)
        {
            return type == TransactionType.SteadyState || type == TransactionType.DayZero;
        }

        private static Dictionary<EventSeverity, int> CountBySeverity(IEnumerable<Event> events, EventType type)
        {
            var counts = Enum.GetValues(typeof(EventSeverity)).Cast<EventSeverity>().ToDictionary(s => s, s => 0);
            foreach (Event e in events.Where(e => e.EventType == (byte)type))
            {
                counts[(EventSeverity)e.Severity] += e.Counter > 0 ? e.Counter : 1;
            }
            return counts;
        }

        private static WanStats Traffic(IEnumerable<DataTransaction> transactions, DateTime firstHour)
        {
            var stats = new WanStats
                {
                    Hours = Enumerable.Range(0, Hours).Select(h => firstHour.AddHours(h)).ToArray(),
                    BytesCompressed = new long[Hours],
                    BytesUncompressed = new long[Hours]
                };
            foreach (DataTransaction transaction in transactions)
            {
                int hour = (int)(transaction.StartTime - firstHour).TotalHours;
                if (hour >= 0 && hour < Hours)
                {
                    stats.BytesCompressed[hour] += transaction.ActualTransferSize;
                    stats.BytesUncompressed[hour] += transaction.TotalDataSize;
                }
            }
            stats.Total = stats.BytesCompressed.Sum();
            stats.Average = stats.Total / Hours;
            stats.Peak = stats.BytesCompressed.Max();
            return stats;
        }
    }
}
