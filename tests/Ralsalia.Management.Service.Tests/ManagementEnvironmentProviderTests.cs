using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Moq;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Time;
using Ralsalia.Common.Events;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Management.Server;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Server.Common.Management;
using Ralsalia.Server.Common.Management.Server.Server.Security.Authentication;
using Ralsalia.Server.Common.Management.Server.Server;
using Ralsalia.Server.Common.Management.Server.Server.Modules;
using Ralsalia.Server.Common.Management.Server.Services;
using Ralsalia.Server.Common.MessageQueue;
using Ralsalia.Server.Common.Stores;
using Ralsalia.Agent.Tests;
using Ralsalia.Server.Common.Tests;
using Xunit;

namespace Ralsalia.Management.Service.Tests
{
    /// <summary>
    /// The stores and validations as the management server reaches them: through the provider its
    /// loader builds over its common environment, here on a SQLite database holding the tables the
    /// server maps and volumes in a temporary folder. Only the administrator's Windows identity is
    /// handed in.
    /// </summary>
    [Collection("ConfigEnvironment")]
    public class ManagementEnvironmentProviderTests : IDisposable
    {
        private class TestEnvironment : ManagementServiceCommonEnvironment
        {
            private readonly IAuthenticatorCreator authenticators;

            public TestEnvironment(IDatabaseEnvironment databaseEnvironment, IAuthenticatorCreator authenticators)
                : base(databaseEnvironment, null, null, 1, null)
            {
                this.authenticators = authenticators;
            }

            public override IAuthenticatorCreator AuthenticatorCreator => authenticators;
        }

        private readonly SqliteDatabase database = new SqliteDatabase(EventSource.Management);
        private readonly DiskFileSystem disk = new DiskFileSystem();
        private readonly TestEnvironment environment;
        private readonly ManagementEnvironmentProvider provider;

        public ManagementEnvironmentProviderTests()
        {
            database.Storage.RunUpdate(s => s.Save(new Volume { Name = "files", Path = "files", State = VolumeState.Mounted }));
            var administrator = new Mock<IAuthenticator>();
            administrator.Setup(a => a.GetWinIdentityName(null)).Returns("admin");
            var authenticators = new Mock<IAuthenticatorCreator>();
            authenticators.Setup(a => a.CreateAuthenticator()).Returns(administrator.Object);
            environment = new TestEnvironment(database.Environment, authenticators.Object);
            environment.InitGlobalFileSystems(disk, disk);
            provider = new ManagementEnvironmentProvider(environment, null);
        }

        public void Dispose()
        {
            disk.Dispose();
            database.Dispose();
        }

        private static DesktopPolicy Policy(RulesDirectory rule, params ConfigurationType[] config)
        {
            return new DesktopPolicy
            {
                Configuration = new DesktopPolicyConfiguration { UploadChangesIntervalMs = 3600000, Config = config },
                UnprotectedArea = new ImageArea { IncludeList = new[] { rule } }
            };
        }

        [Fact]
        public void APolicyIsSavedOverTheFactoryPolicyAndReadBackAsWrittenAndEachChangeIsANewVersion()
        {
            IPoliciesStore store = provider.CreatePoliciesStore();
            store.SetFactoryPolicy(Policy(new RulesDirectory { path = @"%windir%\Temp" },
                                          new ConfigurationType { Name = "a", Value = "1" }, new ConfigurationType { Name = "b", Value = "2" }));

            PolicyIdentifier first = store.AddPolicy(Policy(new RulesDirectory { path = @"C:\Scratch" }, new ConfigurationType { Name = "b", Value = "3" }), "office", "for the office");
            PolicyIdentifier second = store.UpdatePolicy(first, Policy(new RulesDirectory { path = @"C:\Other" }));

            DesktopPolicy content = store.GetPolicyContent(first);
            Assert.Equal(@"C:\Scratch", content.UnprotectedArea.IncludeList.Single().path);
            Assert.Equal(new[] { "b=3" }, content.Configuration.Config.Select(c => c.Name + "=" + c.Value));
            Assert.Equal(@"C:\Other", store.GetPolicyContent(second).UnprotectedArea.IncludeList.Single().path);
            Assert.Equal(new[] { 1, 2 }, new[] { first.Version.Major, second.Version.Major });
            Assert.Equal(first.ID, second.ID);

            Policy stored = environment.Storage.RunQuery(s => environment.CommonStorageOperations.GetPolicyByIdentifier(s, first, false));
            DesktopPolicy merged = XmlUtils.XmlDeserializeFromString<DesktopPolicy>(stored.MergedImage);
            Assert.Equal(new[] { @"%windir%\Temp", @"C:\Scratch" }, merged.UnprotectedArea.IncludeList.Select(r => r.path));
            Assert.Equal(new[] { "a=1", "b=3" }, merged.Configuration.Config.Select(c => c.Name + "=" + c.Value));
            var taken = Assert.Throws<FaultException<ManagementServerFaultCode>>(() => store.AddPolicy(Policy(new RulesDirectory { path = @"C:\Scratch" }), "office", null));
            Assert.Equal(ServerEventMajorCode.ADD_POLICY_FAILED, taken.Detail.MajorCode);
        }

        [Fact]
        public void APendingDeviceGetsANewCvdUnderThePolicyItsServerWakesAndTheCvdsRemovalIsQueuedUnderATask()
        {
            PolicyIdentifier policyId = environment.Storage.RunUpdate(s => environment.ManagementStorageOperations.AddPolicy(s, "default", null, "Policies\\", ImageVersion.ZeroVersion, null, null));
            Policy policy = environment.Storage.RunQuery(s => environment.CommonStorageOperations.GetPolicyByIdentifier(s, policyId, false));
            var device = new Container { MachineName = "desk-1", PendingState = PendingState.PendingActivation, ServerID = 7, OSVersion = 10 };
            environment.Storage.RunUpdate(s => s.Save(device));
            ICvdStore store = provider.CreateCvdStore();

            CvdDevicePair pair = store.AssignContainersToNewCvds(new[] { device.ContainerId }, policyId, null, null, 0, false, ActionFlags.None, ServerEventMajorCode.ASSIGN_DEVICE).Single();
            Task removal = store.RemoveCvds(new[] { pair.CvdId }, false);

            Pvd cvd = environment.Storage.RunQuery(s => environment.CommonStorageOperations.GetCvdWithContainer(s, pair.CvdId));
            int cvdPolicy = environment.Storage.RunQuery(s => environment.CommonStorageOperations.GetCvd(s, pair.CvdId).Policy.PolicyId);
            Assert.Equal(device.ContainerId, pair.DeviceId);
            Assert.Equal("desk-1", cvd.Name);
            Assert.Equal(policyId.ID, cvdPolicy);
            Assert.Equal(10, cvd.OSVersion);
            Assert.Equal(device.ContainerId, cvd.Container.ContainerId);
            Message wake = environment.Storage.RunQuery(s => environment.CommonStorageOperations.GetMessage(s, 7));
            Assert.Equal(MessageType.WakeupDevice, wake.MessageType);
            Assert.Equal(device.ContainerId.ToString(), wake.SerializedData);
            WorkQueueEntity queued = environment.Storage.RunQuery(s => environment.CommonStorageOperations.GetTasks(s, new List<short> { (short)WorkTasks.RemoveCvdTask }).Single());
            Assert.Equal(removal.TaskId.Id, queued.TaskId);
            Assert.Equal(new[] { pair.CvdId }, environment.Storage.RunQuery(s => environment.CommonStorageOperations.GetAssociatedCvds(s, removal.TaskId)).Select(c => c.PvdId));
        }

        [Fact]
        public void AConfigurationNameTheServersDoNotKnowIsRefusedAndAChangeOnlyAStartReadsAsksForARestart()
        {
            IConfigurationValidation validation = provider.CreateConfigurationValidation();

            IList<ValidationProblem> problems = validation.ValidateConfigParams(
                new Dictionary<string, string> { { "noSuchSetting", "1" }, { "netBlockSize", "65536" }, { "dashboardRefreshInterval", "30" }, { "useLocalStore", "true" } },
                new Dictionary<string, string> { { "netBlockSize", "32768" }, { "useLocalStore", "true" } });

            Assert.Equal(new[] { "BadConfigName", "ConfigRestartRequired" }, problems.Select(p => p.Code.ToString()));
            Assert.True(problems[0].Blocking);
            Assert.Equal(new[] { "noSuchSetting" }, problems[0].TitleArguments);
            Assert.False(problems[1].Blocking);
            Assert.Equal(new[] { "netBlockSize" }, problems[1].TitleArguments);
        }

        [Fact]
        public void AScheduledReportIsKeptAmongTheServiceFilesAndReadBackAsItsTypesData()
        {
            IScheduleReportStore store = provider.GetScheduleReportStore();
            var report = new DataProtectionResult
            {
                ReportContents = new List<DataProtectionCvdResult> { new DataProtectionCvdResult { CvdName = "desk-1" } }
            };

            store.SaveScheduleReport(41, report);
            var read = (DataProtectionResult)store.FetchScheduleReport(41, ReportType.DataProtectionReport);
            store.DeleteScheduleReport(41);

            Assert.Equal("desk-1", read.ReportContents.Single().CvdName);
            Assert.Null(store.FetchScheduleReport(41, ReportType.DataProtectionReport));
            Assert.Throws<ArgumentException>(() => store.FetchScheduleReport(41, ReportType.DeviceHardwareReport));
        }

        [Fact]
        public void TheManagementServersActorWritesThePendingReferenceCountsOfEachMountedVolume()
        {
            environment.Storage.RunUpdate(s => s.Save(new Volume { Name = "blocked", Path = "blocked", State = VolumeState.Unmounted }));
            var data = new Volume { Name = "data", Path = "data", State = VolumeState.Mounted };
            environment.Storage.RunUpdate(s => s.Save(data));
            foreach (string name in new[] { "a.txt", "b.txt" })
            {
                using (IFileStream stream = environment.VolumeMounter.MountDedupFileSystem(data).CreateFile(new FileProperties { path = name }))
                {
                    stream.Write(new byte[] { 1, 2, 3 }, 0, 3);
                }
            }
            Signature signature;
            using (var calc = new SignatureCalc())
            {
                signature = calc.CalculateSignature(new byte[] { 1, 2, 3 });
            }
            Func<int> refCount = () =>
            {
                using (IFileStream entry = disk.OpenFileRead(FileProperties.DiskOnly(@"data\" + DedupFileSystem.GetSisPath(signature))))
                {
                    return DedupFileSystem.ReadHeader(entry).RefCount;
                }
            };
            int before = refCount();
            ManagementEnvironment.SetProvider(provider);

            new ManagementMessageActor(() => { }).FlushSisTransactionLogs();

            using (var flushed = new ManualResetEvent(false))
            {
                environment.EnqueueRefCountTask(() => flushed.Set());
                Assert.True(flushed.WaitOne(TimeSpan.FromSeconds(30)));
            }
            Assert.Equal(new[] { 1, 2 }, new[] { before, refCount() });
        }

        [Fact]
        public void AFailedRestoreOpensAnAlarmOnItsCvdAndASuccessfulDownloadAfterItClosesIt()
        {
            var config = new StandaloneConfigEnvironmentProvider();
            config.SetConfigString(ConfigParameter.AlarmsFrameworkActivated, "true");
            ConfigEnvironment.SetProvider(config);
            try
            {
                var cvd = new Pvd { Name = "desk-1" };
                environment.Storage.RunUpdate(s => s.Save(cvd));
                environment.Storage.RunUpdate(s => s.Save(new Container { MachineName = "desk-1", Pvd = cvd, PendingState = PendingState.PendingRestore }));
                Action<ITimer> tick = null;
                ITimer timer = new Mock<ITimer>().Object;
                var scheduler = new Mock<IScheduler>();
                scheduler.Setup(x => x.Schedule(It.IsAny<Action<ITimer>>(), It.IsAny<object>()))
                         .Callback((Action<ITimer> callback, object context) => tick = callback)
                         .Returns(new Mock<ITimer>().Object);
                new AlarmsFrameworkThread(scheduler.Object, new AlarmEnvironment(environment));
                DateTime failed = DateTime.UtcNow.AddMinutes(1);
                environment.Storage.RunUpdate(s => s.Save(new Ralsalia.Server.Common.Entities.Event(null, cvd.PvdId.Id, null, null, EventType.Clients, "desk-1", EventSeverity.Critical, failed,
                    new ShortDescriptionCode { Id = (long)Ralsalia.Desktop.Common.EventCodes.MajorCode.FAILED_TO_DOWNLOAD }, new LongDescriptionCode { Id = 0 }, null, false)));

                tick(timer);
                tick(timer);
                Ralsalia.Server.Common.Entities.Alarm opened = environment.Storage.RunQuery(s => s.CreateCriteria(typeof(Ralsalia.Server.Common.Entities.Alarm)).List<Ralsalia.Server.Common.Entities.Alarm>()).Single();
                Assert.True(environment.Storage.RunQuery(s => environment.CommonStorageOperations.GetCvd(s, cvd.PvdId).AlarmTriggered));
                Assert.Equal((int)AlarmType.DownloadFailureAlarm, opened.AlarmType);
                Assert.Null(opened.CloseTime);

                environment.Storage.RunUpdate(s => s.Save(new Ralsalia.Server.Common.Entities.DataTransaction
                {
                    PvdId = cvd.PvdId, StartTime = failed.AddMinutes(1), TransactionType = TransactionType.RestorePrefetch, Status = new ServerError(ServerError.Code.Success)
                }));
                tick(timer);

                Ralsalia.Server.Common.Entities.Alarm closed = environment.Storage.RunQuery(s => s.CreateCriteria(typeof(Ralsalia.Server.Common.Entities.Alarm)).List<Ralsalia.Server.Common.Entities.Alarm>()).Single();
                Assert.NotNull(closed.CloseTime);
                Assert.Equal((long)ServerEventMinorCode.ALARM_DOWNLOAD_SUCCEEDED_CLOSEREASON, closed.CloseReason.Id);
                Assert.False(environment.Storage.RunQuery(s => environment.CommonStorageOperations.GetCvd(s, cvd.PvdId).AlarmTriggered));
            }
            finally
            {
                ConfigEnvironment.SetProvider(new EmptyConfigEnvironmentProvider());
            }
        }

        [Fact]
        public void AnIntegrityRunAServerAsksForIsScheduledAsAReportOfTheSystemUserNamedAfterTheCvd()
        {
            ManagementEnvironment.SetProvider(provider);
            var actor = new ManagementMessageActor(() => { });

            actor.ScheduleCvdIntegrityReport(42, "desk-1", CvdIntegrityMode.FixForRestore);

            Ralsalia.Server.Common.Entities.Report report = environment.Storage.RunQuery(s => s.CreateCriteria(typeof(Ralsalia.Server.Common.Entities.Report))
                                                                                              .List<Ralsalia.Server.Common.Entities.Report>()).Single();
            Assert.Equal(ManagementStrings.CvdIntegrityReport(ManagementStrings.System(), "desk-1"), report.Name);
            Assert.Equal(ManagementStrings.System(), report.User);
            Assert.Equal(ReportType.CvdIntegrityReport, report.Type);
            Assert.Equal(ReportStatus.InProgress, report.Status);
            Assert.Single(environment.Storage.RunQuery(s => environment.CommonStorageOperations.GetTasks(s, new List<short> { (short)WorkTasks.RunReportTask })));
        }
    }
}
