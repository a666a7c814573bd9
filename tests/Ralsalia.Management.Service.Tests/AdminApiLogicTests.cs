using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Moq;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Management.Server;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Server.Common.Management;
using Ralsalia.Server.Common.Management.Server.Server.Security.Authentication;
using Ralsalia.Server.Common.Management.Server.Server;
using Ralsalia.Server.Common.Management.Server.Server.Modules;
using Ralsalia.Server.Common.Tests;
using Ralsalia.Server.Tools.BandwidthLimitingSettingsExport;
using Xunit;
using Event = Ralsalia.Server.Common.Entities.Event;

namespace Ralsalia.Management.Service.Tests
{
    /// <summary>
    /// The admin logic as the management server builds it: its common environment over the
    /// shipped mappings on a SQLite file, under ManagementEnvironmentProvider, one admin operation
    /// of each kind. The published admin API refuses licensed calls (the licence manager stand-in
    /// accepts no licence), so these call the logic behind it.
    /// </summary>
    [Collection("ConfigEnvironment")]
    public class AdminApiLogicTests : IDisposable
    {
        /// <summary>
        /// The caller's Windows name comes from the WCF security context, which a direct call lacks.
        /// </summary>
        private class AdministratorsEnvironment : ManagementServiceCommonEnvironment
        {
            private readonly IAuthenticatorCreator authenticators = Mock.Of<IAuthenticatorCreator>(
                c => c.CreateAuthenticator() == Mock.Of<IAuthenticator>(a => a.GetWinIdentityName(It.IsAny<ServiceSecurityContext>()) == "admin"));

            public AdministratorsEnvironment(IDatabaseEnvironment databaseEnvironment)
                : base(databaseEnvironment, null, null, 1, null)
            {
            }

            public override IAuthenticatorCreator AuthenticatorCreator => authenticators;
        }

        private readonly SqliteDatabase database = new SqliteDatabase();
        private readonly IStorage storage;
        private readonly IAdminApiLogic logic;

        public AdminApiLogicTests()
        {
            storage = database.Storage;
            var environment = new AdministratorsEnvironment(database.Environment);
            ManagementEnvironment.SetProvider(new ManagementEnvironmentProvider(environment, null));
            logic = ManagementEnvironment.GetAdminApiLogic();
        }

        public void Dispose()
        {
            database.Dispose();
        }

        private T Stored<T>(T entity)
        {
            storage.RunUpdate(s => s.Save(entity));
            return entity;
        }

        private IList<T> All<T>()
        {
            return storage.RunQuery(s => s.CreateCriteria(typeof(T)).List<T>());
        }

        private static ManagementServerFaultCode Refusal(Action request)
        {
            return Assert.Throws<FaultException<ManagementServerFaultCode>>(request).Detail;
        }

        [Fact]
        public void AVolumeIsRenamedOnlyToANameNoOtherVolumeHolds()
        {
            Volume data = Stored(new Volume { Name = "data", Path = @"\\nas\data" });
            Stored(new Volume { Name = "archive", Path = @"\\nas\archive" });

            logic.UpdateVolumeInfo(data.Id, "main", @"\\nas\data", "the main volume");
            var clash = Refusal(() => logic.UpdateVolumeInfo(data.Id, "archive", @"\\nas\data", null));

            Volume renamed = All<Volume>().Single(v => v.Id == data.Id);
            Assert.Equal("main", renamed.Name);
            Assert.Equal("the main volume", renamed.Description);
            Assert.Equal(ServerEventMajorCode.EDIT_VOLUME_FAILED, clash.MajorCode);
        }

        [Fact]
        public void ACvdTimelineListsItsEntriesWithinTheRangeNewestFirst()
        {
            Pvd cvd = Stored(new Pvd { Name = "desk" });
            Pvd other = Stored(new Pvd { Name = "other" });
            var start = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            Stored(new AuditEvent { CvdId = cvd.PvdId.Id, Time = start.AddHours(1), Details = "imported" });
            Stored(new Event { CvdId = cvd.PvdId, StartTime = start.AddHours(2), LastTime = start.AddHours(2), Severity = 1, Counter = 1 });
            Stored(new Alarm { PvdId = cvd.PvdId, OpenTime = start.AddHours(3), AlarmType = 2, Details = "late" });
            Stored(new Alarm { PvdId = other.PvdId, OpenTime = start.AddHours(3), AlarmType = 2 });
            Stored(new Alarm { PvdId = cvd.PvdId, OpenTime = start.AddDays(3), AlarmType = 2 });

            IList<TimelineInfo> timeline = logic.GetTimelineForCvd(cvd.PvdId, start, start.AddDays(1));

            Assert.Equal(new[] { TimelineType.Alarm, TimelineType.Event, TimelineType.AuditEvent }, timeline.Select(t => t.Type).ToArray());
            Assert.Equal("late", ((TimelineAlarmInfo)timeline[0]).Details);
            Assert.Null(timeline[0].EndTime);
            Assert.Equal("imported", ((TimelineAuditEventInfo)timeline[2]).Details);
            Assert.Throws<ArgumentException>(() => logic.GetTimelineForCvd(cvd.PvdId, start.AddDays(1), start));
        }

        [Fact]
        public void APolicyIsRenamedInEveryVersionButNotToAnotherPolicysName()
        {
            Policy first = Stored(new Policy { Name = "upload", PolicyId = 3, MajorVersion = 1, CreationDate = DateTime.UtcNow });
            Stored(new Policy { Name = "upload", PolicyId = 3, MajorVersion = 2, CreationDate = DateTime.UtcNow });
            Stored(new Policy { Name = "laptops", PolicyId = 4, MajorVersion = 1, CreationDate = DateTime.UtcNow });

            logic.UpdatePolicyInfo(first.GetPolicyIdentifier(), "desktops", "every desktop");
            var clash = Refusal(() => logic.UpdatePolicyInfo(first.GetPolicyIdentifier(), "laptops", null));

            Assert.Equal(new[] { "desktops", "desktops" }, All<Policy>().Where(p => p.PolicyId == 3).Select(p => p.Name));
            Assert.Equal(ServerEventMajorCode.EDIT_POLICY_FAILED, clash.MajorCode);
        }

        [Fact]
        public void ALayerIsRenamedInEveryVersionButNotToANameItsIdHoldsAlready()
        {
            BaseImage office = Stored(new BaseImage(new ImageVersion(1, 0), null, "office", 0, null, false, LayerType.App) { BIID = 7 });
            Stored(new BaseImage(new ImageVersion(2, 0), null, "office", 0, null, false, LayerType.App) { BIID = 7 });
            Stored(new BaseImage(new ImageVersion(1, 0), null, "reader", 0, null, false, LayerType.App) { BIID = 8 });

            logic.UpdateBaseImageInfo(office.GetImageIdentifier(), "office 2016", "the suite");
            var clash = Refusal(() => logic.UpdateBaseImageInfo(office.GetImageIdentifier(), "reader", null));

            Assert.Equal(new[] { "office 2016", "office 2016" }, All<BaseImage>().Where(b => b.BIID == 7).Select(b => b.Name).ToArray());
            Assert.Equal(ServerEventMinorCode.BASE_IMAGE_ALREADY_EXISTS, clash.MinorCode);
        }

        [Fact]
        public void DisallowingNetworkOperationsSuspendsTheDevicesAndAllowingResumesThem()
        {
            Container device = Stored(new Container { MachineName = "pc1" });

            logic.AllowNetworkOperations(new[] { device.ContainerId }, false);
            ContainerMode suspended = All<Container>().Single().State;
            logic.AllowNetworkOperations(new[] { device.ContainerId }, true);

            Assert.Equal(ContainerMode.ManuallySuspended, suspended);
            Assert.Equal(ContainerMode.Resumed, All<Container>().Single().State);
        }

        /// <summary>
        /// The import tool reaches the admin API on the management port of the machine it is given:
        /// here the API behind the licence check, over the environment the test built.
        /// </summary>
        [Fact]
        public void TheExportedBandwidthLimitsAreWhatTheImportToolSetsBack()
        {
            logic.UpdateSubnetBandwidthLimits(new List<SubnetBandwidthLimit>
            {
                new SubnetBandwidthLimit { SubnetMaskV4 = NetUtils.CreateSubnetMaskV4("10.0.0.0/8"), Site = "hq", DownloadLimit = 512, StartTime = "08:00", EndTime = "18:00", DaysOfWeek = 0x3e }
            });
            string exported = Path.GetTempFileName();
            File.WriteAllText(exported, logic.GetBandwidthLimitingConfig());
            logic.UpdateSubnetBandwidthLimits(new List<SubnetBandwidthLimit>());
            AdminApi.Initialize();
            var host = new ServiceHost(typeof(AdminApi));
            host.AddServiceEndpoint(typeof(IAdminApi), new BasicHttpBinding(), "http://localhost:" + NetUtils.MgmtDefaultPort + NetUtils.MgmtLocation);
            host.Open();
            try
            {
                ImportBandwidthLimitingSettings.Main(new[] { "-settingsFile", exported, "-MirageMgmtIp", "localhost", "propagateExcpetions" });
            }
            finally
            {
                host.Close();
                File.Delete(exported);
            }

            SubnetBandwidthLimit limit = All<SubnetBandwidthLimit>().Single();
            Assert.Equal("10.0.0.0/8 hq 512  08:00 18:00 62", string.Join(" ", NetUtils.DecodeSubnetMaskV4(limit.SubnetMaskV4.Value), limit.Site,
                                                                          limit.DownloadLimit, limit.UploadLimit, limit.StartTime, limit.EndTime, limit.DaysOfWeek));
        }

        [Fact]
        public void ARunningTaskIsPausedAndResumedAndAFinishedOneIsRefused()
        {
            WorkQueueEntity queued = Stored(new WorkQueueEntity { Type = WorkTasks.RemoveCvdTask, Dispatcher = TaskDispatcherType.ManagementTask, DueDate = DateTime.UtcNow });
            Task running = Stored(new Task { Name = TaskName.RemoveCvd, StatusCode = TaskStatusCode.Running, StartTime = DateTime.UtcNow, WorkQueueId = queued.ID });
            Task done = Stored(new Task { Name = TaskName.RemoveCvd, StatusCode = TaskStatusCode.Done, StartTime = DateTime.UtcNow, Percentage = 100 });

            logic.PauseTasks(new[] { running.TaskId });
            WorkQueueEntityAction paused = All<WorkQueueEntity>().Single().ImmediateAction;
            TaskStatusCode pausedStatus = All<Task>().Single(t => t.TaskId.Equals(running.TaskId)).StatusCode;
            logic.ResumeTasks(new[] { running.TaskId });

            Assert.Equal(WorkQueueEntityAction.Pause, paused);
            Assert.Equal(TaskStatusCode.Paused, pausedStatus);
            Assert.Equal(WorkQueueEntityAction.Resume, All<WorkQueueEntity>().Single().ImmediateAction);
            Assert.Equal(TaskStatusCode.Running, All<Task>().Single(t => t.TaskId.Equals(running.TaskId)).StatusCode);
            Assert.Equal(ServerEventMajorCode.PAUSE_TASK_FAILED, Refusal(() => logic.PauseTasks(new[] { done.TaskId })).MajorCode);
        }

        [Fact]
        public void AnArchiveRefusesAMissingCvdAndLeavesAReferenceCvdOutOfAListWithAnEvent()
        {
            Pvd desk = Stored(new Pvd { Name = "desk" });
            Pvd gold = Stored(new Pvd { Name = "gold", Reference = true });

            var missing = Refusal(() => logic.ArchiveCvd(new List<PvdId> { desk.PvdId, new PvdId(99) }));
            var reference = Refusal(() => logic.ArchiveCvd(new List<PvdId> { gold.PvdId }));
            Task archive = logic.ArchiveCvd(new List<PvdId> { desk.PvdId, gold.PvdId });

            Assert.Equal(ServerEventMajorCode.ARCHIVE_FAILED, missing.MajorCode);
            Assert.Equal(ServerEventMinorCode.NO_CVD, missing.MinorCode);
            Assert.Equal(new[] { "99" }, missing.Parameters);
            Assert.Equal(ServerEventMinorCode.REFERENCE_CVD, reference.MinorCode);
            Assert.Equal(gold.PvdId.Id, reference.CvdId);
            Assert.Equal(gold.PvdId, All<Event>().Single().CvdId);
            Assert.Equal(new[] { desk.PvdId }, storage.RunQuery(s => new CommonStorageOperations().GetAssociatedCvds(s, archive.TaskId)).Select(c => c.PvdId));
        }

        [Fact]
        public void ARoleGrantsThePermissionsSetOnItAndLosesTheOnesRevoked()
        {
            RoleId role = logic.AddRole("helpdesk", "first line");
            var permissions = new PermissionsListInfo();
            permissions.SetPermission(RalsaliaPermissions.ListCvds, true);
            permissions.SetPermission(RalsaliaPermissions.SupportCvds, true);
            logic.SetRolePermissions(role, permissions);
            permissions.SetPermission(RalsaliaPermissions.SupportCvds, false);
            permissions.SetPermission(RalsaliaPermissions.AdministerCvds, true);

            logic.SetRolePermissions(role, permissions);

            Role stored = logic.ListRoles(true).Single(r => r.Name == "helpdesk");
            Assert.Equal(new[] { RalsaliaPermissions.AdministerCvds, RalsaliaPermissions.ListCvds }, stored.Permissions.Select(p => p.Name).OrderBy(n => n));
            Assert.Equal(ServerEventMajorCode.EDIT_ROLE_FAILED, Refusal(() => logic.SetRolePermissions(new RoleId(999), permissions)).MajorCode);
        }
    }
}
