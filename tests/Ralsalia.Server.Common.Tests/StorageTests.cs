using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NHibernate;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Moq;
using Ralsalia.Common.Time;
using Ralsalia.Common.Web;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.BackRunner;
using Ralsalia.Server.Common.BackRunner.Tasks;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Enums;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Server.Common.MessageQueue;
using Ralsalia.Server.Common.ServiceLoader;
using Xunit;

namespace Ralsalia.Server.Common.Tests
{
    /// <summary>
    /// The storage jobs through the mappings the server ships, on a SQLite file in place of SQL Server.
    /// </summary>
    public class StorageTests : IDisposable
    {
        /// <summary>
        /// A server whose loading is the common start of both server programs' message queue.
        /// </summary>
        private class Loader : CommonServerLoader
        {
            private readonly int serverId;

            public Loader(IDatabaseEnvironment environment, int serverId)
                : base(null)
            {
                databaseEnvironment = environment;
                this.serverId = serverId;
            }

            protected override string ServiceName => "test";

            protected override ServerEventMajorCode ServiceGeneralErrorCode => ServerEventMajorCode.INCOMPATIBLE_SERVER_VERSION;

            protected override void LoadServer()
            {
                IgnoreIrrelevantMessages(serverId);
            }

            protected override void InternalStop()
            {
            }
        }

        /// <summary>
        /// A work task that needs as many runs as its saved number says, and fails when run past zero.
        /// </summary>
        [SerializableWorkTask(WorkTasks.Reserved)]
        public class CountdownTask : WorkTaskLongDuration
        {
            private int left;

            public CountdownTask(ITaskEnvironment environment, string data)
            {
                left = int.Parse(data);
            }

            public override string Serialize() => left.ToString();

            public override TaskExecutionResult RunTask(IQueueStatus queueStatus)
            {
                if (--left < 0)
                {
                    throw new InvalidOperationException();
                }
                return new TaskExecutionResult(left == 0, false, TimeSpan.Zero);
            }
        }

        private readonly SqliteDatabase database = new SqliteDatabase();
        private readonly DatabaseOnlyEnvironment environment;

        public StorageTests()
        {
            environment = database.Environment;
        }

        public void Dispose()
        {
            database.Dispose();
        }

        [Fact]
        public void ASettingIsSavedOnceAndThenUpdatedInPlace()
        {
            var operations = environment.CommonStorageOperations;
            environment.Storage.RunUpdate(s => operations.SetConfigParam(s, "rootLogLevel", "DEBUG"));
            environment.Storage.RunUpdate(s => operations.SetConfigParam(s, "rootLogLevel", "INFO"));

            var settings = environment.Storage.RunQuery(s => operations.GetServerConfigList(s));

            Assert.Equal("rootLogLevel=INFO", string.Join(",", settings.Select(c => c.Name + "=" + c.Value)));
            Assert.Throws<InvalidKeyException>(() => environment.Storage.RunQuery(s => operations.GetServerConfigParam(s, "missing")));
        }

        [Fact]
        public void QueuedMessagesReachOnlyTheirServerAndLeaveOnDelete()
        {
            var enqueuer = new MessageEnqueuer(environment);
            enqueuer.EnqueueMessages(new[]
            {
                new Message { MessageType = MessageType.SetLogLevel, Destination = 2, SerializedData = "DEBUG" },
                new Message { MessageType = MessageType.SetLogLevel, Destination = 3, SerializedData = "INFO" }
            });
            var dequeuer = new MessageDequeuer(environment, 3);

            Message message = dequeuer.Peek();
            dequeuer.DeleteMessage(message.ID);

            Assert.Equal("INFO", message.SerializedData);
            Assert.Equal(MessageType.SetLogLevel, message.MessageType);
            Assert.Null(dequeuer.Peek());
        }

        [Fact]
        public void AnEventReportedTwiceIsCountedOnOneRow()
        {
            EventId first = environment.EventLogger.ReportEvent(EventSeverity.Warning, ServerEventMajorCode.INCOMPATIBLE_SERVER_VERSION,
                ServerEventMinorCode.INCOMPATIBLE_SERVER_VER_DETAILS, "1", "2");
            EventId second = environment.EventLogger.ReportEvent(EventSeverity.Warning, ServerEventMajorCode.INCOMPATIBLE_SERVER_VERSION,
                ServerEventMinorCode.INCOMPATIBLE_SERVER_VER_DETAILS, "1", "2");

            Event stored = environment.Storage.RunQuery(s => s.CreateCriteria(typeof(Event)).List<Event>()).Single();
            Assert.NotNull(first);
            Assert.Equal(first, second);
            Assert.Equal(2, stored.Counter);
            Assert.Equal(DateTimeKind.Utc, stored.LastTime.Kind);
        }

        [Fact]
        public void AWorkTaskGoesToOneDispatcherWithItsCvds()
        {
            var operations = environment.CommonStorageOperations;
            long cvdId = environment.Storage.RunUpdate(s => (long)s.Save(new Pvd { Name = "cvd" }));
            long taskId = environment.Storage.RunUpdate(s => operations.EnqueueWorkTask(s,
                new WorkQueueEntity { Type = WorkTasks.RemoveCvdTask, Dispatcher = TaskDispatcherType.ServerTask, DueDate = DateTime.UtcNow },
                new[] { new PvdId(cvdId) }));

            WorkQueueEntity managementTask = environment.Storage.RunUpdate(s => operations.GetWorkTask(s, TaskDispatcherType.ManagementTask, 1));
            WorkQueueEntity serverTask = environment.Storage.RunUpdate(s => operations.GetWorkTask(s, TaskDispatcherType.ServerTask, 1));
            WorkQueueEntity again = environment.Storage.RunUpdate(s => operations.GetWorkTask(s, TaskDispatcherType.ServerTask, 1));

            Assert.Null(managementTask);
            Assert.Equal(taskId, serverTask.ID);
            Assert.Null(again);
            Assert.Equal(new[] { cvdId }, environment.Storage.RunQuery(s => s.Get<WorkQueueEntity>(taskId).Pvds.Select(p => p.PvdId.Id).ToArray()));
        }

        [Fact]
        public void AnUploadsPartsAddUpOnOneTransactionUntilItEnds()
        {
            var operations = environment.CommonStorageOperations;
            long cvdId = environment.Storage.RunUpdate(s => (long)s.Save(new Pvd { Name = "cvd" }));
            DateTime start = DateTime.UtcNow;
            Func<ServerError, long, SubTransaction> part = (status, sent) => new SubTransaction
            {
                PvdId = new PvdId(cvdId), PvdName = "cvd", TransactionType = TransactionType.SteadyState, StartTime = start,
                MajorVersion = 1, MinorVersion = 2, Status = status, TotalDataSize = 1000, ActualTransferSize = sent, EndTime = start
            };

            var first = environment.Storage.RunUpdate(s => operations.AddSubTransaction(s, part(ServerError.InProgress, 100), true, true, null));
            var second = environment.Storage.RunUpdate(s => operations.AddSubTransaction(s, part(ServerError.Success, 200), true, true, null));
            var third = environment.Storage.RunUpdate(s => operations.AddSubTransaction(s, part(ServerError.InProgress, 50), true, true, null));

            Assert.Equal(first.DataTransaction.ID, second.DataTransaction.ID);
            Assert.NotEqual(second.DataTransaction.ID, third.DataTransaction.ID);
            DataTransaction ended = environment.Storage.RunQuery(s => s.Get<DataTransaction>(second.DataTransaction.ID));
            Assert.Equal(300, ended.ActualTransferSize);
            Assert.True(ended.Status.IsSuccess);
        }

        [Fact]
        public void ASubfolderJoinsItsParentsProfilesAndListsTheDriversAddedToIt()
        {
            var common = environment.CommonStorageOperations;
            var management = environment.ManagementStorageOperations;
            Folder parent = environment.Storage.RunUpdate(s => common.AddFolder(s, "Printers", null));
            environment.Storage.RunUpdate(s => s.Save(new Profile { Name = "office", Folders = new HashSet<Folder> { s.Get<Folder>(parent.FolderId.Id) } }));
            Folder child = environment.Storage.RunUpdate(s => common.AddFolder(s, "Laser", parent.FolderId));
            environment.Storage.RunUpdate(s =>
            {
                Driver driver = management.AddDriver(s, new Driver { InfFileName = "laser.inf", ImportDate = DateTime.UtcNow });
                management.AddDriversToFolder(s, child, new List<Driver> { driver });
            });

            var listed = environment.Storage.RunQuery(s => management.ListFolderDrivers(s, child.FolderId).List<Driver>());
            var profile = environment.Storage.RunQuery(s => common.GetProfilesWithDrivers(s).Single());

            Assert.Equal("laser.inf", listed.Single().InfFileName);
            Assert.Equal(new[] { "Laser", "Printers" }, profile.Folders.Select(f => f.Name).OrderBy(n => n));
            Assert.Equal("laser.inf", profile.Folders.Single(f => f.Name == "Laser").Drivers.Single().InfFileName);
        }

        [Fact]
        public void ACvdGivenPendingAppLayersIsListedUnderEachOfThemUntilItIsRemoved()
        {
            var common = environment.CommonStorageOperations;
            var management = environment.ManagementStorageOperations;
            long cvdId = environment.Storage.RunUpdate(s =>
            {
                var layers = new[] { new BaseImage { Name = "office" }, new BaseImage { Name = "tools" } };
                var bi = new BaseImage { Name = "windows" };
                foreach (var image in layers.Concat(new[] { bi }))
                {
                    s.Save(image);
                }
                var cvd = new Pvd { Name = "cvd" };
                s.Save(cvd);
                common.SetCvdInitialPendingLayers(s, cvd, bi, layers);
                return cvd.PvdId.Id;
            });
            Func<string, bool> listedUnder = name => environment.Storage.RunQuery(s =>
            {
                int layerId = s.CreateCriteria<BaseImage>().Add(NHibernate.Criterion.Restrictions.Eq("name", name)).UniqueResult<BaseImage>().ID;
                return management.ListCvdsFilteredWithAppLayer(s, layerId, LayerStatus.Pending).List<Pvd>().Any(p => p.PvdId.Id == cvdId);
            });

            Assert.True(listedUnder("office"));
            Assert.True(listedUnder("tools"));
            Assert.False(listedUnder("windows"));
            environment.Storage.RunUpdate(s => s.Get<Pvd>(cvdId).PendingRemoval = true);
            Assert.False(listedUnder("office"));
        }

        [Fact]
        public void AKnownDeviceIsFoundByItsGeneratedIdUnderANewRvmInstanceAndByItsBiosWithABlankHardwareId()
        {
            var common = environment.CommonStorageOperations;
            var byAgn = new Container { MachineName = "desk", MachineUniqueId = "agn-1" };
            var byBios = new Container { MachineName = "laptop", MachineBIOS = "bios-2" };
            environment.Storage.RunUpdate(s => { s.Save(byAgn); s.Save(byBios); });

            Container foundByAgn = environment.Storage.RunQuery(s => common.GetContainer(s, "agn-1", null, null, "42"));
            Container foundByBios = environment.Storage.RunQuery(s => common.GetContainer(s, null, "", "bios-2", null));

            Assert.Equal(byAgn.ContainerId.Id, foundByAgn?.ContainerId.Id);
            Assert.Equal(byBios.ContainerId.Id, foundByBios?.ContainerId.Id);
        }

        [Fact]
        public void UpdatingARestrictionPutsItsRunningInstanceInPendingSyncAndKeepsARevokedOne()
        {
            var restriction = new RvmRestriction { Guid = Guid.NewGuid(), Name = "lab" };
            var running = new RvmInstance { Guid = Guid.NewGuid(), Restriction = restriction, Status = new RvmInstanceStatus { Mode = RvmInstanceState.Active } };
            var revoked = new RvmInstance { Guid = Guid.NewGuid(), Restriction = restriction, Status = new RvmInstanceStatus { Mode = RvmInstanceState.Revoked } };
            environment.Storage.RunUpdate(s => { s.Save(restriction); s.Save(running); s.Save(revoked); });

            environment.Storage.RunUpdate(s => environment.CommonStorageOperations.UpdateRestriction(s, restriction));

            var modes = environment.Storage.RunQuery(s => s.CreateCriteria<RvmInstance>().List<RvmInstance>().OrderBy(i => i.ID).Select(i => i.Status.Mode).ToArray());
            Assert.Equal(new[] { RvmInstanceState.PendingSync, RvmInstanceState.Revoked }, modes);
        }

        [Fact]
        public void LayerUpgradeCandidatesForNoUpgradeCodesAreNone()
        {
            var candidates = environment.Storage.RunQuery(s => environment.ManagementStorageOperations.CalculateLayerUpgradeCandidates(s, new List<int> { 1 }, null, OSVersion.Win10x64));

            Assert.Empty(candidates);
        }

        [Fact]
        public void AnAssignmentTaskWhoseLastAssignmentIsDoneEndsDone()
        {
            var cvd = new Pvd { Name = "pc-1" };
            var task = new Task { Name = TaskName.AssignBaseImage, StatusCode = TaskStatusCode.Running, Total = 1 };
            environment.Storage.RunUpdate(s => { s.Save(cvd); s.Save(task); s.Save(new Assignment { Pvd = cvd, Task = task, Status = (int)AssignmentStatus.Pending }); });

            environment.Storage.RunUpdate(s => environment.CommonStorageOperations.SetAssignmentStatusForAllCvdAssignments(s, cvd.PvdId, AssignmentStatus.Done));

            Task ended = environment.Storage.RunQuery(s => s.Get<Task>(task.TaskId.Id));
            Assert.Equal(TaskStatusCode.Done + " " + ManagementStrings.Done(), ended.StatusCode + " " + ended.Status);
        }

        [Fact]
        public void AServerStartingDropsOnlyItsOwnMessagesThatARestartMadePointless()
        {
            new MessageEnqueuer(environment).EnqueueMessages(new[]
            {
                new Message { MessageType = MessageType.StopServer, Destination = 3 },
                new Message { MessageType = MessageType.SetLogLevel, Destination = 3, SerializedData = "INFO" },
                new Message { MessageType = MessageType.StopServer, Destination = 4 }
            });
            var loader = new Loader(environment, 3);

            loader.Start();
            loader.Stop();

            var left = environment.Storage.RunQuery(s => s.CreateCriteria(typeof(Message)).List<Message>());
            Assert.Equal(new[] { "SetLogLevel>3", "StopServer>4" }, left.Select(m => m.MessageType + ">" + m.Destination).OrderBy(m => m));
        }

        [Fact]
        public void AQueuedWorkTaskRunsUntilItFinishesAndAFailingOneStaysWithItsFailuresCounted()
        {
            var server = new Mock<IServerCommonEnvironment>();
            server.Setup(e => e.Storage).Returns(environment.Storage);
            server.Setup(e => e.CommonStorageOperations).Returns(environment.CommonStorageOperations);
            server.Setup(e => e.ServerId).Returns(3);
            var queue = new WorkQueue(server.Object, null, TaskDispatcherType.ServerTask);
            var scheduler = new WorkQueueScheduler(queue, 1000, 1, new RealTimeService(), new RealThreadSleepUtils(), server.Object, new WaitServices(), null);
            scheduler.EnqueueTask(WorkTasks.Reserved, "2", null, TaskDispatcherType.ServerTask);

            scheduler.Execute(queue.Head());
            string afterFirstRun = environment.Storage.RunQuery(s => s.CreateCriteria<WorkQueueEntity>().UniqueResult<WorkQueueEntity>().Task);
            scheduler.Execute(queue.Head());

            Assert.Equal("1", afterFirstRun);
            Assert.Null(queue.Head());
            scheduler.EnqueueTask(WorkTasks.Reserved, "0", null, TaskDispatcherType.ServerTask);
            scheduler.Execute(queue.Head());
            WorkQueueEntity failed = environment.Storage.RunQuery(s => s.CreateCriteria<WorkQueueEntity>().UniqueResult<WorkQueueEntity>());
            Assert.Equal(new object[] { "0", 1, false }, new object[] { failed.Task, failed.FailuresInSequence, failed.Executing });
        }

        [Fact]
        public void ServersShareARuleByTheirDemandAndTakeOverTheShareOfAServerThatWentDown()
        {
            var operations = environment.CommonStorageOperations;
            environment.Storage.RunUpdate(s => operations.UpdateSubnetBandwidthLimits(s,
                new List<SubnetBandwidthLimit> { new SubnetBandwidthLimit { Site = "HQ", UploadLimit = 1000, DownloadLimit = 400 } }));
            foreach (int server in new[] { 1, 2 })
            {
                environment.Storage.RunUpdate(s =>
                {
                    foreach (var allocation in operations.GetBandwidthAllocations(s, server))
                    {
                        allocation.CurrentLogicDemand = allocation.Direction == LinkDirection.Incoming ? server * server : 0;
                    }
                });
            }
            Func<string> shares = () => environment.Storage.RunUpdate(s =>
            {
                operations.RunFairShareAlgorithm(s, 1);
                return string.Join(",", operations.GetBandwidthAllocations(s, 1).OrderBy(a => a.Direction).Select(a => a.CurrentAllocation));
            });

            Assert.Equal("200,200", shares());
            environment.Storage.RunUpdate(s => operations.RemoveServerBandwidthAllocations(s, 2));
            Assert.Equal("1000,400", shares());
            environment.Storage.RunUpdate(s => operations.UpdateSubnetBandwidthLimits(s, new List<SubnetBandwidthLimit>()));
            Assert.Empty(environment.Storage.RunQuery(s => operations.GetAllBandwidthAllocations(s)));
        }

        [Fact]
        public void AProfileSyncKeepsTheWebAccessBindingOfAUserAndDropsUsersThatLeft()
        {
            var operations = environment.CommonStorageOperations;
            var cvdId = new PvdId(environment.Storage.RunUpdate(s => (long)s.Save(new Pvd { Name = "cvd" })));
            environment.Storage.RunUpdate(s => operations.UpdateCvdUsers(s, cvdId, new[]
            {
                new UserProfile { Sid = "S-1", UserName = "ann" }, new UserProfile { Sid = "S-2", UserName = "bob" }
            }));
            environment.Storage.RunUpdate(s => operations.UpdateCvdUserBinding(s, cvdId,
                new CvdUserBinding { LocalUserSid = "S-1", LocalUser = "ann", WebAccessUser = "corp\\ann" }, "S-9"));

            environment.Storage.RunUpdate(s => operations.UpdateCvdUsers(s, cvdId, new[] { new UserProfile { Sid = "S-1", UserName = "ann.k" } }));

            CvdUserProfile user = environment.Storage.RunQuery(s => operations.FetchCvdUsers(s, cvdId)).Single();
            Assert.Equal(new[] { "S-1", "ann.k", "corp\\ann", "S-9" }, new[] { user.LocalSid, user.LocalUserName, user.ActivationUserName, user.ActivationSid });
        }
    }
}
