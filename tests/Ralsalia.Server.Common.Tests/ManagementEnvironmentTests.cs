using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Moq;
using NHibernate;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Dedup;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Server.Common.Management;
using Ralsalia.Server.Common.Management.Server.Server;
using Ralsalia.Server.Common.Management.Server.Server.Modules;
using Ralsalia.Server.Common.Management.Server.Server.Security;
using Ralsalia.Server.Common.MessageQueue;
using Xunit;

namespace Ralsalia.Server.Common.Tests
{
    public class ManagementEnvironmentTests
    {
        private static Mock<IManagementStorageOperations> Operations(out Mock<IServerCommonEnvironment> environment)
        {
            var operations = new Mock<IManagementStorageOperations>();
            var storage = new Mock<IStorage>();
            storage.Setup(x => x.RunQuery(It.IsAny<Func<ISession, IList<Role>>>())).Returns((Func<ISession, IList<Role>> f) => f(null));
            storage.Setup(x => x.RunQuery(It.IsAny<Func<ISession, IList<Pvd>>>())).Returns((Func<ISession, IList<Pvd>> f) => f(null));
            storage.Setup(x => x.RunUpdate(It.IsAny<Action<ISession>>())).Callback((Action<ISession> a) => a(null));
            environment = new Mock<IServerCommonEnvironment>();
            environment.Setup(x => x.Storage).Returns(storage.Object);
            environment.Setup(x => x.ManagementStorageOperations).Returns(operations.Object);
            environment.Setup(x => x.AuthenticatorCreator).Returns(new AuthenticatorCreator(environment.Object));
            return operations;
        }

        private static Role Role(int id, string name, params string[] permissions)
        {
            var role = new Role { RoleId = new RoleId(id), Name = name, Permissions = new List<Permission>() };
            for (int i = 0; i < permissions.Length; i++)
            {
                role.Permissions.Add(new Permission { ID = new PermissionId(id * 100 + i), RoleId = role.RoleId, Name = permissions[i] });
            }
            return role;
        }

        [Fact]
        public void TheRolesGrantingAPermissionAreTheOnesHoldingItByName()
        {
            Mock<IServerCommonEnvironment> environment;
            var operations = Operations(out environment);
            var admins = Role(1, "Admins", RalsaliaPermissions.AdministerCvds, RalsaliaPermissions.ListCvds);
            var viewers = Role(2, "Viewers", RalsaliaPermissions.ListCvds);
            operations.Setup(x => x.ListRoles(null, true)).Returns(new SimpleQueryResult<Role>(new List<Role> { admins, viewers }));
            var store = new ManagementEnvironmentProvider(environment.Object, null).CreatePermissionsStore();

            Assert.Equal(new[] { admins }, store.GetRolesByPermission(RalsaliaPermissions.AdministerCvds));
            Assert.Equal(new[] { admins, viewers }, store.GetRolesByPermission(RalsaliaPermissions.ListCvds));
            Assert.Empty(store.GetRolesByPermission(RalsaliaPermissions.AdministerReports));
        }

        [Fact]
        public void AuditingATaskWritesItsEventAndOneForEachOfItsCvdsUnderTheCallingUser()
        {
            Mock<IServerCommonEnvironment> environment;
            var operations = Operations(out environment);
            var common = new Mock<ICommonStorageOperations>();
            environment.Setup(x => x.CommonStorageOperations).Returns(common.Object);
            common.Setup(x => x.GetAssociatedCvds(null, new TaskId(7))).Returns(new List<Pvd> { new Pvd { PvdId = new PvdId(11) }, new Pvd { PvdId = new PvdId(12) } });
            var written = new List<AuditEvent>();
            operations.Setup(x => x.AddAuditEvents(null, It.IsAny<IList<AuditEvent>>())).Callback((ISession s, IList<AuditEvent> e) => written.AddRange(e));
            var generator = new ManagementEnvironmentProvider(environment.Object, null).CreateAuditEventGenerator();

            generator.AuditApplyMigrationTask(new TaskId(7), true);
            generator.AuditAssignContainers(AuditEventCodes.ASSIGN_DEVICE, new List<CvdDevicePair> { new CvdDevicePair(new PvdId(21), new ContainerId(31)) },
                                            new List<ContainerId> { new ContainerId(31), new ContainerId(32) }, null, null, null, null);

            Assert.Equal(new long[] { (long)AuditEventCodes.APPLY_MIGRATION_TASK_COMPLETED_ONLY, (long)AuditEventCodes.APPLY_MIGRATION_CVD, (long)AuditEventCodes.APPLY_MIGRATION_CVD,
                                      (long)AuditEventCodes.ASSIGN_DEVICE, (long)AuditEventCodes.ASSIGN_DEVICE }, written.Select(e => e.Operation.Id));
            Assert.Equal(new long?[] { null, 11, 12, 21, null }, written.Select(e => e.CvdId));
            Assert.Equal(new int?[] { 7, 7, 7, null, null }, written.Select(e => e.TaskId));
            Assert.Equal(new long?[] { null, null, null, 31, 32 }, written.Select(e => e.ContainerId));
            Assert.All(written, e => Assert.False(string.IsNullOrEmpty(e.Username)));
        }

        [Fact]
        public void ACvdBusyWithABlockingJobRefusesTheOperationWithThatJobsCode()
        {
            Mock<IServerCommonEnvironment> environment;
            Operations(out environment);
            var common = new Mock<ICommonStorageOperations>();
            environment.Setup(x => x.CommonStorageOperations).Returns(common.Object);
            environment.Setup(x => x.AuthenticatorCreator).Returns(new Mock<IAuthenticatorCreator>().Object);
            var storage = Mock.Get(environment.Object.Storage);
            storage.Setup(x => x.RunQuery(It.IsAny<Func<ISession, IList<WorkQueueEntity>>>())).Returns((Func<ISession, IList<WorkQueueEntity>> f) => f(null));
            common.Setup(x => x.GetTasksForCvd(null, new PvdId(5), It.IsAny<WorkTasks[]>()))
                  .Returns(new List<WorkQueueEntity> { new WorkQueueEntity { Type = WorkTasks.DetachBI } });
            common.Setup(x => x.GetTasksForCvd(null, new PvdId(6), It.IsAny<WorkTasks[]>())).Returns(new List<WorkQueueEntity>());
            var monitor = new ManagementEnvironmentProvider(environment.Object, null).GetTaskMonitor();

            var fault = Assert.Throws<FaultException<ManagementServerFaultCode>>(() => monitor.VerifyNoTasksInProgress(new PvdId(5), ServerEventMajorCode.REMOVE_TASK_FAILED));
            monitor.VerifyNoTasksInProgress(new PvdId(6), ServerEventMajorCode.REMOVE_TASK_FAILED);

            Assert.Equal(ServerEventMinorCode.DetachBiCvdFailed, fault.Detail.MinorCode);
            Assert.Equal(5, fault.Detail.CvdId);
        }

        [Fact]
        public void BroadcastingARefreshReloadsThisServerAndMessagesEveryRegisteredServer()
        {
            Mock<IServerCommonEnvironment> environment;
            Operations(out environment);
            var common = new Mock<ICommonStorageOperations>();
            environment.Setup(x => x.CommonStorageOperations).Returns(common.Object);
            common.Setup(x => x.GetServerList(null)).Returns(new List<ServerNode> { new ServerNode { ID = 1 }, new ServerNode { ID = 4 } });
            var enqueuer = new Mock<IMessageEnqueuer>();
            environment.Setup(x => x.CreateMessageEnqueuer()).Returns(enqueuer.Object);
            var notifier = new CentralizedConfigRefreshNotifier();
            var local = new Mock<IOnCentralizedConfigRefreshable>();
            notifier.RegisterHandler(local.Object);
            environment.Setup(x => x.CentralizedConfigRefreshNotifier).Returns(notifier);

            new ManagementEnvironmentProvider(environment.Object, null).CreateServerRefresher().BroadcastRefreshMessage();

            local.Verify(x => x.OnConfigurationRefresh(notifier, EventArgs.Empty), Times.Once());
            enqueuer.Verify(x => x.EnqueueMessage(MessageType.RefreshServer, 1, null), Times.Once());
            enqueuer.Verify(x => x.EnqueueMessage(MessageType.RefreshServer, 4, null), Times.Once());
            enqueuer.Verify(x => x.EnqueueMessage(It.IsAny<MessageType>(), It.IsAny<int>(), It.IsAny<string>()), Times.Exactly(2));
        }

        [Fact]
        public void DeviceMessagesGoThroughTheServerEachDeviceIsConnectedTo()
        {
            Mock<IServerCommonEnvironment> environment;
            Operations(out environment);
            var enqueuer = new Mock<IMessageEnqueuer>();
            environment.Setup(x => x.CreateMessageEnqueuer()).Returns(enqueuer.Object);
            var creator = new TaskCreator(environment.Object, null);

            creator.SendContainerMessage(new[]
                {
                    new Container { ContainerId = new ContainerId(7), ServerID = 2 },
                    new Container { ContainerId = new ContainerId(8), ServerID = null }
                }, MessageType.WakeupDevice);

            enqueuer.Verify(x => x.EnqueueMessage(MessageType.WakeupDevice, 2, "7"), Times.Once());
            enqueuer.Verify(x => x.EnqueueMessage(It.IsAny<MessageType>(), It.IsAny<int>(), It.IsAny<string>()), Times.Once());
        }

        [Fact]
        public void ALayerIsClonedOnceOntoEachVolumeOfTheCvdsThatLacksIt()
        {
            var have = new Volume { Id = 1 };
            var lack = new Volume { Id = 2 };
            var layer = new BaseImage { ID = 40, BIID = 4, MajorVersion = 1 };
            layer.Volumes.Add(have);
            var cvds = new[] { new Pvd { PvdId = new PvdId(1), Volume = have }, new Pvd { PvdId = new PvdId(2), Volume = lack }, new Pvd { PvdId = new PvdId(3), Volume = new Volume { Id = 2 } } };
            var creator = new Mock<ITaskCreator>();
            var monitor = new Mock<ITaskMonitor>();
            var task = new Task();
            monitor.Setup(x => x.CreateCloneBaseImageTask(It.IsAny<IList<ImageIdentifier>>(), 2)).Returns(task);

            IList<Pvd> waiting = new BiCloneHelper(null, creator.Object, monitor.Object).CloneBiIfNeeded(cvds, layer);

            Assert.Equal(new long[] { 2, 3 }, waiting.Select(c => c.PvdId.Id));
            creator.Verify(x => x.CloneBi(It.Is<IList<ImageIdentifier>>(l => l.Single().Equals(layer.GetImageIdentifier())), task, lack), Times.Once());
            creator.Verify(x => x.CloneBi(It.IsAny<IList<ImageIdentifier>>(), It.IsAny<Task>(), It.IsAny<Volume>()), Times.Once());
        }

        [Fact]
        public void AMovingCvdsExplorerStreamsAreClosedAndShutdownClosesOnlyTheOnesStillOpen()
        {
            var opener = new Mock<ICombinedFileOpener>();
            var first = new Mock<IFileStream>();
            var second = new Mock<IFileStream>();
            var other = new Mock<IFileStream>();
            opener.SetupSequence(x => x.OpenDataAccessStream(It.IsAny<FileProperties>())).Returns(first.Object).Returns(second.Object).Returns(other.Object);
            var observer = new ManagementEnvironmentProvider(null, null).GetExplorerTaskObserver();

            observer.OpenFileRead(new PvdId(1), opener.Object, @"C:\a.txt", default(Ralsalia.Common.Signatures.Signature));
            observer.OpenFileRead(new PvdId(1), opener.Object, @"C:\b.txt", default(Ralsalia.Common.Signatures.Signature)).Dispose();
            observer.OpenFileRead(new PvdId(2), opener.Object, @"C:\c.txt", default(Ralsalia.Common.Signatures.Signature));
            observer.SignalMoveTaskCreated(new PvdId(1));
            observer.Shutdown();

            first.Verify(x => x.Close(), Times.Once());
            second.Verify(x => x.Close(), Times.Never());
            other.Verify(x => x.Close(), Times.Once());
        }

        [Fact]
        public void ACertificateFileIsStoredOnceByThumbprint()
        {
            Mock<IServerCommonEnvironment> environment;
            Operations(out environment);
            var common = new Mock<ICommonStorageOperations>();
            environment.Setup(x => x.CommonStorageOperations).Returns(common.Object);
            Mock.Get(environment.Object.Storage).Setup(x => x.RunUpdate(It.IsAny<Func<ISession, IList<Certificate>>>())).Returns((Func<ISession, IList<Certificate>> f) => f(null));
            var stored = new List<Certificate>();
            common.Setup(x => x.GetCertificatesByThumbprints(null, It.IsAny<IList<string>>()))
                  .Returns((ISession s, IList<string> t) => stored.Where(c => t.Contains(c.Thumbprint)).ToList());
            common.Setup(x => x.AddCertificate(null, It.IsAny<Certificate>())).Returns((ISession s, Certificate c) => { stored.Add(c); return c; });
            var store = new ManagementEnvironmentProvider(environment.Object, null).CreateCertificateStore();
            byte[] file = Convert.FromBase64String("MIIBfDCCASOgAwIBAgIUSRrB4NVaWualZBcu4SdNAduXGZkwCgYIKoZIzj0EAwIwFDESMBAGA1UEAwwJbWdtdC10ZXN0MB4XDTI2MTIxMzIxNTAxM1oXDTM2MTIxMDIxNTAxM1owFDESMBAGA1UEAwwJbWdtdC10ZXN0MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE9zZv2uztlGDBGWIRPejhBvQEaVwZBz6guWyGov5g77NVlyhEr0BgF8xfgl7K4ad4Cvnc9UMZUIu8dSAgXPUFhaNTMFEwHQYDVR0OBBYEFK9+xkMNVyUg76nhA25sZBlPdeuzMB8GA1UdIwQYMBaAFK9+xkMNVyUg76nhA25sZBlPdeuzMA8GA1UdEwEB/wQFMAMBAf8wCgYIKoZIzj0EAwIDRwAwRAIgAySTUFhKl8nVYMjE8MOE3GkojCs61RwU3WOzJ/PYVVUCIEye6Us25PCyoPY8hPAMYkkCa6CHwNzxGJnDnxifs7vy");

            Certificate added = store.AddCertificates(file).Single();
            Certificate again = store.AddCertificates(file).Single();

            Assert.Same(added, again);
            Assert.Single(stored);
            Assert.Equal("583ECEEE683381EBFA642B1F2AACD0558E9ECD52", added.Thumbprint);
            Assert.Equal("CN=mgmt-test", added.Subject);
            Assert.Equal(file, Convert.FromBase64String(added.Payload));
        }

        [Fact]
        public void ReportsWhoseFileCannotBeDeletedKeepTheirRowAndAreNamedInTheFault()
        {
            Mock<IServerCommonEnvironment> environment;
            var operations = Operations(out environment);
            environment.Setup(x => x.EventLogger).Returns(new Mock<IEventLogger>().Object);
            var volume = new Volume { Id = 1 };
            environment.Setup(x => x.ServiceFilesVolume).Returns(volume);
            var fileSystem = new Mock<IFileSystem>();
            fileSystem.Setup(x => x.DeleteFile(It.Is<FileProperties>(p => p.path.EndsWith("\\5")))).Throws(new System.IO.IOException("in use"));
            var mounter = new Mock<IVolumeMounter>();
            mounter.Setup(x => x.MountDedupFileSystem(volume)).Returns(fileSystem.Object);
            environment.Setup(x => x.VolumeMounter).Returns(mounter.Object);
            IList<ReportId> removedRows = null;
            operations.Setup(x => x.DeleteReports(null, It.IsAny<IList<ReportId>>())).Callback((ISession s, IList<ReportId> ids) => removedRows = ids);
            var store = new ReportsStore(null, new ReportConverterProvider(), environment.Object, null);

            var fault = Assert.Throws<FaultException<ManagementServerFaultCode>>(() => store.DeleteReports(new List<ReportId> { new ReportId(3), new ReportId(5), new ReportId(7) }));

            Assert.Equal(new long[] { 3, 7 }, removedRows.Select(r => r.Id));
            Assert.Equal(ServerEventMinorCode.DELETE_REPORT_FAIL, fault.Detail.MinorCode);
            Assert.Equal(new[] { "5" }, fault.Detail.Parameters);
        }

        [Fact]
        public void StartingARegisteredServerStartsTheServerServiceOnItsHost()
        {
            Mock<IServerCommonEnvironment> environment;
            Operations(out environment);
            var common = new Mock<ICommonStorageOperations>();
            environment.Setup(x => x.CommonStorageOperations).Returns(common.Object);
            Mock.Get(environment.Object.Storage).Setup(x => x.RunQuery(It.IsAny<Func<ISession, ServerNode>>())).Returns((Func<ISession, ServerNode> f) => f(null));
            var node = new ServerNode { ID = 4, Server = "srv-04" };
            common.Setup(x => x.GetServerNodeById(null, 4)).Returns(node);
            var services = new Mock<Ralsalia.Server.Common.MongoServices.IManagementServiceManager>();

            Assert.Same(node, new ServiceManager(environment.Object, services.Object).StartService(4));
            services.Verify(x => x.StartService("srv-04", "EvteToMirageServer"), Times.Once());
        }
    }
}
