using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Moq;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Dialect;
using NHibernate.Tool.hbm2ddl;
using Ralsalia.Agent.Tests;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Events;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner;
using Ralsalia.Server.Common.BackRunner.TaskStepFactory;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Server.Common.Management.Server.Server;
using Ralsalia.Server.Common.MessageQueue;
using Xunit;
using Task = Ralsalia.Common.SerializedObjects.Task;

namespace Ralsalia.Server.Common.Tests
{
    /// <summary>
    /// The administrator's long operations as the management server runs them: TaskCreator puts
    /// them on the work queue and the management scheduler runs the queued entries, over the
    /// shipped mappings on SQLite and volumes in temporary folders.
    /// </summary>
    public class WorkTaskTests : IDisposable
    {
        private class SqliteFactoryProvider : ISessionFactoryProvider
        {
            public ISessionFactory Factory;

            public ISessionFactory GetSessionFactory()
            {
                return Factory;
            }
        }

        /// <summary>
        /// The disk under one folder a volume, listing folder contents as the volume's file
        /// system does and giving every entry the same metadata.
        /// </summary>
        public class VolumeFileSystem : MountedFileSystem
        {
            public static readonly MetaData Meta = new MetaData(FileAttributes.Normal, new byte[] { 1, 2 }, false);

            public VolumeFileSystem(IFileSystem disk, string root)
                : base(disk, root)
            {
            }

            public override IEnumerable<FileEntryInfo> EnumerateDirectoryContents(string dirPath)
            {
                return ListDirectories(dirPath).Select(d => FileEntryInfo.DirInfo(d, DateTime.UtcNow, DateTime.UtcNow, DateTime.UtcNow))
                    .Concat(ListFiles(dirPath).Select(f => FileEntryInfo.FileInfo(f, 0, DateTime.UtcNow, DateTime.UtcNow, DateTime.UtcNow)));
            }

            public override void DeleteDir(FileProperties properties, bool recursive)
            {
                if (!recursive || IsDir(properties.path))
                {
                    base.DeleteDir(properties, recursive);
                }
            }

            public override MetaData GetMetadata(FileProperties properties)
            {
                return Exists(properties) || IsDir(properties.path) ? Meta : null;
            }
        }

        /// <summary>
        /// The management server's environment over the test database and folders, where the
        /// server environment still leaves a member to its own build.
        /// </summary>
        public class TestEnvironment : ServerServiceCommonEnvironment
        {
            private readonly DiskFileSystem disk;

            internal TestEnvironment(IDatabaseEnvironment database, DiskFileSystem disk)
                : base(database, null, 1)
            {
                this.disk = disk;
                var mounter = new Mock<IVolumeMounter>();
                mounter.Setup(m => m.MountDedupFileSystem(It.IsAny<Volume>())).Returns((Volume v) => Volume(v));
                mounter.Setup(m => m.MountDedupFileSystem(It.IsAny<Volume>(), It.IsAny<bool>())).Returns((Volume v, bool b) => Volume(v));
                mounter.Setup(m => m.MountRawFileSystem(It.IsAny<Volume>())).Returns((Volume v) => Volume(v));
                VolumeMounterMock = mounter;
                BiLocatorMock.Setup(l => l.GetBisOnVolume(It.IsAny<Volume>())).Returns(new List<ImageIdentifier>());
                var global = new VolumeFileSystem(disk, "global");
                InitGlobalFileSystems(global, global);
            }

            public Mock<IVolumeMounter> VolumeMounterMock { get; private set; }

            public readonly Mock<IBiLocator> BiLocatorMock = new Mock<IBiLocator>();

            public readonly Mock<Stores.IReportTemplateStore> TemplateStoreMock = new Mock<Stores.IReportTemplateStore>();

            public IFileSystem Volume(Volume volume)
            {
                return new VolumeFileSystem(disk, "volume" + volume.Id);
            }

            public override Volume ServiceFilesVolume
            {
                get { return Storage.RunQuery(s => CommonStorageOperations.GetVolume(s, 1)); }
            }

            public override Volume DefaultVolume
            {
                get { return ServiceFilesVolume; }
            }

            public override IVolumeMounter VolumeMounter
            {
                get { return VolumeMounterMock.Object; }
            }

            public override ITaskStepFactory GetTaskStepFactory()
            {
                return new UniversalTaskStepFactory();
            }

            public override TaskExecutionResult InProgress
            {
                get { return new TaskExecutionResult(false, true, TimeSpan.Zero); }
            }

            public override TaskExecutionResult InProgressOnYield
            {
                get { return new TaskExecutionResult(false, false, TimeSpan.Zero); }
            }

            public override TaskExecutionResult InProgressOnException
            {
                get { return new TaskExecutionResult(false, false, TimeSpan.Zero); }
            }

            public override TaskExecutionResult Completed
            {
                get { return new TaskExecutionResult(true, false, TimeSpan.Zero); }
            }

            public override ICvdAccessorCreator CvdAccessorCreator
            {
                get
                {
                    var creator = new Mock<ICvdAccessorCreator>();
                    creator.Setup(c => c.CreateCvdAccessor(It.IsAny<Pvd>(), It.IsAny<Volume>(), It.IsAny<IFileSystem>(), It.IsAny<IDedupIndex>()))
                        .Returns((Pvd cvd, Volume volume, IFileSystem fs, IDedupIndex index) => new CvdAccessor(this, cvd, volume, fs, index));
                    return creator.Object;
                }
            }

            public override IBiLocator GetBiLocator()
            {
                return BiLocatorMock.Object;
            }

            public override Stores.IReportTemplateStore GetTemplateReportStore()
            {
                return TemplateStoreMock.Object;
            }
        }

        private readonly string file = Path.GetTempFileName();
        private readonly DiskFileSystem disk = new DiskFileSystem();
        protected readonly TestEnvironment environment;
        protected readonly ManagementEnvironmentProvider provider;
        protected readonly WorkQueueScheduler scheduler;
        protected readonly Volume volume;

        public WorkTaskTests()
        {
            var configuration = new Configuration();
            configuration.DataBaseIntegration(db =>
            {
                db.Dialect<SQLiteDialect>();
                db.Driver<StorageTests.MultiQuerySqliteDriver>();
                db.ConnectionString = "Data Source=" + file;
            });
            configuration.AddAssembly(typeof(ServerStorage).Assembly);
            var factory = new SqliteFactoryProvider { Factory = configuration.BuildSessionFactory() };
            using (ISession session = factory.Factory.OpenSession())
            {
                new SchemaExport(configuration).Execute(false, true, false, session.Connection, null);
            }
            var storage = new ServerStorage(new BasicEventLogger(EventSource.Server, "test"), factory, new ServerStorage.DeadlockRetryChecker());
            environment = new TestEnvironment(new DatabaseOnlyEnvironment(storage), disk);
            provider = new ManagementEnvironmentProvider(environment, null);
            ManagementEnvironment.SetProvider(provider);
            scheduler = (WorkQueueScheduler)provider.GetWorkQueueScheduler();
            volume = Save(new Volume { Name = "service", Path = disk.Full("volume1") });
        }

        public void Dispose()
        {
            disk.Dispose();
            File.Delete(file);
        }

        protected T Save<T>(T entity)
        {
            environment.Storage.RunUpdate(s => s.Save(entity));
            return entity;
        }

        protected Task CreateTask(TaskName name)
        {
            return environment.Storage.RunUpdate(s => environment.ManagementStorageOperations.CreateTask(s, "entity", name, TaskStatusCode.Running, "Starting", "admin", false, 100));
        }

        protected Task GetTask(Task task)
        {
            return environment.Storage.RunQuery(s => environment.CommonStorageOperations.GetUserTask(s, task.TaskId));
        }

        /// <summary>
        /// Runs the due entries of a dispatcher's queue as its scheduler does, until none is due
        /// (or, for tasks that run again and again, a given number of runs).
        /// </summary>
        protected int RunQueue(TaskDispatcherType dispatcher = TaskDispatcherType.ManagementTask, int maxRuns = 30)
        {
            var queue = new WorkQueue(environment, null, dispatcher);
            var runner = dispatcher == TaskDispatcherType.ManagementTask ? scheduler
                : new WorkQueueScheduler(queue, 1000, 1, environment.Scheduler, environment.ThreadSleepUtils, environment, new WaitServices(), provider.ReporterProvider);
            int runs = 0;
            WorkQueueEntity entity;
            while (runs < maxRuns && (entity = queue.Head()) != null)
            {
                runner.Execute(entity);
                runs++;
            }
            return runs;
        }

        protected IList<WorkQueueEntity> QueuedEntries()
        {
            return environment.Storage.RunQuery(s => s.CreateCriteria<WorkQueueEntity>().List<WorkQueueEntity>());
        }

        [Fact]
        public void AnArchivedCvdKeepsItsDataButLosesItsDeviceOnceTheDeviceIsDisconnected()
        {
            var cvd = Save(new Pvd { Name = "desk", Volume = volume });
            var device = Save(new Container { MachineName = "pc", Username = "ann", Pvd = cvd, PvdId = cvd.PvdId, ServerID = 3 });
            Task task = CreateTask(TaskName.ArchiveCvd);

            provider.CreateTaskCreator().ArchiveCvd(cvd.PvdId, task);

            Assert.Equal(new[] { cvd.PvdId.Id }, environment.Storage.RunQuery(s => s.CreateCriteria<WorkQueueEntity>().UniqueResult<WorkQueueEntity>().Pvds.Select(p => p.PvdId.Id).ToArray()));
            RunQueue(maxRuns: 3);
            Assert.Equal(TaskStatusCode.Running, GetTask(task).StatusCode);
            environment.Storage.RunUpdate(s => s.Get<Container>(device.ContainerId.Id).ServerID = null);
            RunQueue();

            Pvd archived = environment.Storage.RunQuery(s => s.Get<Pvd>(cvd.PvdId.Id));
            Container removed = environment.Storage.RunQuery(s => s.Get<Container>(device.ContainerId.Id));
            Assert.NotNull(archived.ArchiveDate);
            Assert.Equal("ann", archived.LastUser);
            Assert.Equal(volume.Id, environment.Storage.RunQuery(s => s.Get<Pvd>(cvd.PvdId.Id).Volume.Id));
            Assert.True(removed.Obsolete);
            Assert.Null(removed.Pvd);
            Assert.Equal(TaskStatusCode.Done, GetTask(task).StatusCode);
            Assert.Empty(QueuedEntries());
        }

        [Fact]
        public void ARemovedVolumeIsUnmountedOnEveryServerAndLeavesTheSystem()
        {
            var target = Save(new Volume { Name = "old", Path = disk.Full("volume2") });
            var layer = Save(new BaseImage { Name = "office", Volumes = new HashSet<Volume> { volume, target } });
            Save(new ServerNode { Server = "srv", Guid = Guid.NewGuid().ToString() });
            Task task = CreateTask(TaskName.RemoveVolume);

            provider.CreateTaskCreator().RemoveVolume(task, target);
            RunQueue();

            Assert.Null(environment.Storage.RunQuery(s => s.Get<Volume>(target.Id)));
            Assert.Equal(new[] { volume.Id }, environment.Storage.RunQuery(s => s.Get<BaseImage>(layer.ID).Volumes.Select(v => v.Id).ToArray()));
            Message unmount = environment.Storage.RunQuery(s => s.CreateCriteria<Message>().List<Message>()).Single();
            Assert.Equal(new object[] { MessageType.UnmountVolumes, target.Id.ToString() }, new object[] { unmount.MessageType, unmount.SerializedData });
            Assert.Equal(TaskStatusCode.Done, GetTask(task).StatusCode);
        }

        [Fact]
        public void AForcedRemovalTakesAwayTheCvdsOfTheVolumeAndTheLayersFoundNowhereElse()
        {
            var target = Save(new Volume { Name = "broken", Path = disk.Full("volume2") });
            var onlyHere = Save(new BaseImage { Name = "office", Volumes = new HashSet<Volume> { target } });
            var alsoElsewhere = Save(new BaseImage { Name = "tools", Volumes = new HashSet<Volume> { volume, target } });
            var cvd = Save(new Pvd { Name = "desk", Volume = target });
            var device = Save(new Container { MachineName = "pc", Pvd = cvd, PvdId = cvd.PvdId });
            Task task = CreateTask(TaskName.ForceRemoveVolume);

            provider.CreateTaskCreator().ForceRemoveVolume(task, environment.VolumeMounter, target);
            RunQueue();

            Assert.Null(environment.Storage.RunQuery(s => s.Get<Volume>(target.Id)));
            Pvd removed = environment.Storage.RunQuery(s => s.Get<Pvd>(cvd.PvdId.Id));
            Assert.True(removed.PendingRemoval);
            Assert.Null(removed.Volume);
            Assert.Null(environment.Storage.RunQuery(s => s.Get<Container>(device.ContainerId.Id).Pvd));
            Assert.True(environment.Storage.RunQuery(s => s.Get<BaseImage>(onlyHere.ID).Obsolete));
            Assert.False(environment.Storage.RunQuery(s => s.Get<BaseImage>(alsoElsewhere.ID).Obsolete));
            Assert.Equal(TaskStatusCode.Done, GetTask(task).StatusCode);
        }
    }
}
