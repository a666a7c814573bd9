using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Ralsalia.Agent.Tests;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Events;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Server.Common.Management.Server.Server;
using Ralsalia.Server.Common.MessageQueue;
using Ralsalia.Server.Common.Stores;
using Ralsalia.Server.Server.Database;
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
        /// <summary>
        /// The server's volume mounter, but for virtual disks, which it attaches through
        /// virtdisk.dll: their volumes are the file systems the test gives by path.
        /// </summary>
        public class VirtualDiskMounter : Volumes.VolumeMounter, IVolumeMounter
        {
            public readonly Dictionary<string, IFileSystem> VirtualDisks = new Dictionary<string, IFileSystem>();

            public VirtualDiskMounter(IServerCommonEnvironment environment)
                : base(environment)
            {
            }

            IFileSystem IVolumeMounter.MountVirtualDisk(string path)
            {
                return VirtualDisks[path];
            }

            void IVolumeMounter.UnmountVirtualDisk(string path)
            {
                VirtualDisks.Remove(path);
            }
        }

        /// <summary>
        /// The server's common environment as the management server runs it (as server 1), with
        /// the report templates in a folder of the test's disk in place of the program's folder.
        /// </summary>
        public class TestEnvironment : ServerServiceCommonEnvironment
        {
            private readonly Stores.IReportTemplateStore templates;

            internal TestEnvironment(IDatabaseEnvironment database, Stores.IReportTemplateStore templates)
                : base(database, null, 1)
            {
                this.templates = templates;
                VirtualDiskMounter = new VirtualDiskMounter(this);
            }

            public VirtualDiskMounter VirtualDiskMounter { get; private set; }

            public override IVolumeMounter VolumeMounter
            {
                get { return VirtualDiskMounter; }
            }

            /// <summary>
            /// The volume's store, as the server's jobs mount it.
            /// </summary>
            public IFileSystem Volume(Volume volume)
            {
                return VolumeMounter.MountDedupFileSystem(volume);
            }

            public override Stores.IReportTemplateStore GetTemplateReportStore()
            {
                return templates;
            }
        }

        /// <summary>
        /// Under Mono, System.Web's first look at its settings (HttpUtility's encoder, which the
        /// program list report uses) puts System.Web's configuration system in ConfigurationManager's
        /// place for the whole application domain, and that one no longer reads the test assembly's
        /// config file; each test gives back the one it found.
        /// </summary>
        private static readonly FieldInfo configurationSystem = typeof(System.Configuration.ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
        private readonly object foundConfigurationSystem = configurationSystem?.GetValue(null);
        private readonly SqliteDatabase sqlite = new SqliteDatabase();
        private readonly DiskFileSystem disk = new DiskFileSystem();
        private readonly CustomizableConfigProvider config = new CustomizableConfigProvider();
        protected readonly TestEnvironment environment;
        protected readonly ManagementEnvironmentProvider provider;
        protected readonly WorkQueueScheduler scheduler;
        protected readonly Volume volume;

        public WorkTaskTests()
        {
            // A task that waits or fails is run again at once.
            config.SetConfigString(ConfigParameter.TaskRetryOnWaitInterval, "0");
            config.SetConfigString(ConfigParameter.TaskRetryOnExceptionInterval, "0");
            ConfigEnvironment.SetProvider(config);
            environment = new TestEnvironment(sqlite.Environment, new Stores.ReportTemplateStore(disk.Full("ReportTemplates")));
            environment.InitGlobalFileSystems(disk, new MountedFileSystem(disk, "global"));
            provider = new ManagementEnvironmentProvider(environment, null);
            ManagementEnvironment.SetProvider(provider);
            scheduler = (WorkQueueScheduler)provider.GetWorkQueueScheduler();
            volume = Save(new Volume { Name = "service", Path = disk.Full("volume1") });
        }

        public void Dispose()
        {
            ConfigEnvironment.SetProvider(new CustomizableConfigProvider());
            disk.Dispose();
            sqlite.Dispose();
            if (foundConfigurationSystem != null)
            {
                configurationSystem.SetValue(null, foundConfigurationSystem);
            }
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


        protected void MakeQueueDue()
        {
            environment.Storage.RunUpdate(s =>
            {
                foreach (WorkQueueEntity entry in s.CreateCriteria<WorkQueueEntity>().List<WorkQueueEntity>())
                {
                    entry.DueDate = DateTime.UtcNow.AddSeconds(-1);
                }
            });
        }

        protected static Signature DataSignature(string text)
        {
            using (var calc = new SignatureCalc())
            {
                byte[] data = System.Text.Encoding.UTF8.GetBytes(text);
                calc.ProcessBlock(data, 0, data.Length);
                return calc.FinishCalculation();
            }
        }

        protected static void Write(IFileSystem files, string path, string text)
        {
            using (IFileStream stream = files.CreateFile(new FileProperties { path = path, type = FileType.PlainData }))
            {
                byte[] data = System.Text.Encoding.UTF8.GetBytes(text);
                stream.Write(data, 0, data.Length);
            }
        }

        protected static string Read(IFileOpener files, string path)
        {
            using (IFileStream stream = files.OpenFileRead(new FileProperties { path = path, type = FileType.PlainData }))
            using (var reader = new StreamReader(new StreamWrapper(stream)))
            {
                return reader.ReadToEnd();
            }
        }

        protected static readonly MetaData Meta = new MetaData(FileAttributes.Normal, new byte[] { 1, 2 }, false);

        /// <summary>
        /// Writes the files into the file system (a store of the service volume), each with the
        /// content given and the same meta data, and a manifest that lists them with the size and
        /// signature of the content it expects, and the programs of the machine inventory given.
        /// The files go under the drive's letter (a CVD's layer) or under the manifest's path (a
        /// layer's folder).
        /// </summary>
        protected void WriteImage(IFileSystem files, IDictionary<string, string> content, IDictionary<string, string> expected, bool underManifestPath = false,
                                  MachineInventory inventory = null)
        {
            if (inventory != null)
            {
                XmlUtils.XmlSerializeObject(inventory, files, StaticUtils.ConstructCvdObjectPath("machineInventory.xml"));
            }
            environment.VolumeMounter.MountDedupIndex(volume).InsertMetaToSis(new FileProperties(), Meta);
            var manifest = new Manifest();
            EntryContainer drive = manifest.AddVolume("C");
            drive.MetaSignature = SignatureCalc.CalculateSignature(Meta);
            foreach (var file in expected)
            {
                FileEntry entry = drive.AddFileEntry(file.Key);
                entry.Size = System.Text.Encoding.UTF8.GetByteCount(file.Value);
                entry.DataSignature = DataSignature(file.Value);
                entry.MetaSignature = drive.MetaSignature;
                Write(files, underManifestPath ? entry.Path : @"C\" + file.Key, content[file.Key]);
            }
            manifest.SignManifest();
            ManifestUtils.WriteManifest(manifest, files, "manifest");
        }

        /// <summary>
        /// The report's file, read through the service files volume's store.
        /// </summary>
        protected string ReadReport(Report report)
        {
            IFileSystem serviceFiles = environment.Volume(environment.ServiceFilesVolume);
            using (IFileStream file = serviceFiles.OpenFileRead(FileProperties.DiskOnly(@"ServiceFiles\Reports\" + report.ReportId)))
            using (var deflate = new System.IO.Compression.DeflateStream(new StreamWrapper(file), System.IO.Compression.CompressionMode.Decompress))
            using (var reader = new StreamReader(deflate))
            {
                return reader.ReadToEnd();
            }
        }

        protected IList<Report> Reports()
        {
            return environment.Storage.RunQuery(s => s.CreateCriteria<Report>().List<Report>());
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

        [Fact]
        public void DriversAreImportedFromAFolderOnTheServersQueueAndASetupFileThatCannotBeReadIsPassedOver()
        {
            Directory.CreateDirectory(disk.Full(@"global\drivers\net"));
            File.WriteAllText(disk.Full(@"global\drivers\net\known.inf"), "[Version] known");
            File.WriteAllText(disk.Full(@"global\drivers\net\new.inf"), "[Version] new");
            Folder folder = environment.Storage.RunUpdate(s => environment.CommonStorageOperations.AddFolder(s, "Network", null));
            Driver known = environment.Storage.RunUpdate(s => environment.ManagementStorageOperations.AddDriver(s,
                new Driver { InfFileName = "known.inf", Signature = DataSignature("[Version] known"), ImportDate = DateTime.UtcNow }));
            Task task = CreateTask(TaskName.ImportDrivers);

            provider.CreateTaskCreator().ImportDrivers(task, "drivers", folder.FolderId, false);

            Assert.Equal(0, RunQueue());
            RunQueue(TaskDispatcherType.ServerTask);
            var drivers = environment.Storage.RunQuery(s => environment.ManagementStorageOperations.ListFolderDrivers(s, folder.FolderId).List<Driver>());
            Assert.Equal(new[] { known.DriverId.Id }, drivers.Select(d => d.DriverId.Id));
            Assert.Equal(1, environment.Storage.RunQuery(s => s.CreateCriteria<Driver>().List<Driver>()).Count);
            Assert.Equal(TaskStatusCode.Done, GetTask(task).StatusCode);
        }

        [Fact]
        public void TheIntegrityScanChecksAMarkedCvdAndItsReportNamesTheDamagedFile()
        {
            var cvd = Save(new Pvd { Name = "desk", Volume = volume, PendingIntegrityCheck = true, LastScanTime = DateTime.UtcNow });
            IFlatteningFileSystem cvdFiles = CvdAccessor.CreateMachineFileSystem(environment, cvd.PvdId, volume, environment.Volume(volume), null);
            WriteImage(cvdFiles.GetTempFileSystem(), new Dictionary<string, string> { { "a.txt", "intact" }, { "b.txt", "damaged!" } },
                new Dictionary<string, string> { { "a.txt", "intact" }, { "b.txt", "original" } });
            cvdFiles.CommitWithoutArchiving(new ImageVersion(1, 0));

            provider.CreateTaskCreator().CreateDataIntegrityScanTask();
            RunQueue();
            MakeQueueDue();
            RunQueue();

            Report report = Reports().Single();
            Assert.Equal(new object[] { ReportType.CvdIntegrityReport, ReportStatus.Done }, new object[] { report.Type, report.Status });
            var data = (CvdIntegrityReport)provider.GetReportsStore().GetReportData(report.ReportId);
            Assert.False(data.Result);
            var mismatch = data.Messages.OfType<SigMismatchMessage>().Single();
            Assert.Equal(new object[] { CvdIntegrityReportMessage.MessageType.DataMismatch, @"C:\b.txt" }, new object[] { mismatch.MsgType, mismatch.Path });
            Assert.False(environment.Storage.RunQuery(s => s.Get<Pvd>(cvd.PvdId.Id).PendingIntegrityCheck));
            Assert.Equal(WorkTasks.DataIntegrityScanTask, QueuedEntries().Single().Type);
        }

        [Fact]
        public void AReportOfEachKindIsRunToItsFile()
        {
            Func<string, MachineInventory> editor = version => new MachineInventory { AddRemovePrograms = new[] { new AddRemoveProgram { DisplayName = "Editor", DisplayVersion = version } } };
            var area = new ImageArea { IncludeList = new[] { new RulesDirectory { path = "C:", filter = "*", recursive = true } }, ExcludeList = new RulesDirectory[0] };
            var none = new ImageArea { IncludeList = new RulesDirectory[0], ExcludeList = new RulesDirectory[0] };
            PolicyIdentifier policy = provider.CreatePoliciesStore().AddPolicy(new DesktopPolicy { UnprotectedArea = area, BiRules = new BiRules { DoNotDownloadAsImageArea = none, HighestWinsArea = none } }, "office", "");
            var old = Save(new BaseImage { Name = "office", BIID = 7, Volumes = new HashSet<Volume> { volume } });
            ImageIdentifier layer = Save(new BaseImage { Name = "office", BIID = 7, MajorVersion = 1, Volumes = new HashSet<Volume> { volume } }).GetImageIdentifier();
            WriteImage(new MountedFileSystem(environment.Volume(volume), old.GetImageIdentifier().ConstructBiVersionPath()),
                new Dictionary<string, string> { { "a.dll", "desk" } }, new Dictionary<string, string> { { "a.dll", "desk" } }, true, editor("1.0"));
            WriteImage(new MountedFileSystem(environment.Volume(volume), layer.ConstructBiVersionPath()),
                new Dictionary<string, string> { { "a.dll", "layer" } }, new Dictionary<string, string> { { "a.dll", "layer" } }, true, editor("2.0"));
            var cvd = Save(new Pvd { Name = "desk", Volume = volume, ActualBaseImage = old, Policy = environment.Storage.RunQuery(s => environment.CommonStorageOperations.GetPolicyByIdentifier(s, policy, false)) });
            MachineInventory hardware = editor("1.0");
            hardware.HWDevices = new[] { new HWDevice { ClassDescription = "Network adapters", Name = "eth0" } };
            var device = Save(new Container { MachineName = "pc", Pvd = cvd, PvdId = cvd.PvdId, Characteristics = new ContainerCharacteristics { MachineInventory = hardware } });
            IFlatteningFileSystem cvdFiles = CvdAccessor.CreateMachineFileSystem(environment, cvd.PvdId, volume, environment.Volume(volume), null);
            WriteImage(cvdFiles.GetTempFileSystem(), new Dictionary<string, string> { { "a.dll", "desk" } }, new Dictionary<string, string> { { "a.dll", "desk" } }, false, hardware);
            cvdFiles.CommitWithoutArchiving(new ImageVersion(1, 0));
            var template = new ReportTemplate(Guid.NewGuid(), "volumes", "all volumes", "SELECT Name FROM Volume");
            template.EncodeQuery();
            Directory.CreateDirectory(disk.Full("ReportTemplates"));
            XmlUtils.XmlSerializeObject(template, disk.Full(@"ReportTemplates\volumes.xml"));
            IReportsStore store = provider.GetReportsStore();

            var reports = new Dictionary<ReportId, string>
            {
                { store.GenerateServerStorageReport("storage", "admin", new List<int> { volume.Id }), "<Name>service</Name>" },
                { store.GenerateDeviceHardwareReport("hardware", "admin", new List<ContainerId> { device.ContainerId }), "eth0" },
                { store.GenerateSystemReportFromTemplate("template", "admin", template.ReportGuid), "service" },
                { store.GenerateProgramFileCvdDiff("programs", "admin", layer, new List<ImageIdentifier>(), new List<ImageIdentifier>(), new List<PvdId> { cvd.PvdId }), "Editor" },
                { store.GenerateCvdIntegrityReport("cvd", cvd.PvdId, CvdIntegrityMode.CheckOnly, "admin", false), "<Result>true</Result>" },
                { store.GenerateLayerIntegrityReport("layer", layer, volume.Id, "admin", 1), "Integrity check completed successfully for Layer" },
                { store.GenerateModuleReport("modules", "admin", layer, new List<ImageIdentifier>(), new List<ImageIdentifier>(), new List<PvdId> { cvd.PvdId }), @"<Path>C:\a.dll</Path>" }
            };
            RunQueue();

            foreach (Report report in Reports())
            {
                Assert.Equal(ReportStatus.Done, report.Status);
                Assert.Contains(reports[report.ReportId], ReadReport(report));
            }
            Assert.Equal(reports.Count, Reports().Count);
        }

        [Fact]
        public void TheServiceFilesMoveToTheNewVolumeWhichTheSettingThenNames()
        {
            var target = Save(new Volume { Name = "new", Path = disk.Full("volume2") });
            Write(environment.Volume(volume), @"ServiceFiles\Drv\7\a.sys", "driver");
            Write(environment.Volume(target), @"ServiceFiles\stale.txt", "old copy");
            Task task = CreateTask(TaskName.MoveServiceFiles);

            provider.CreateTaskCreator().MoveServiceFiles(target, task);
            RunQueue();

            Assert.Equal("driver", Read(environment.Volume(target), @"ServiceFiles\Drv\7\a.sys"));
            Assert.False(environment.Volume(target).Exists(FileProperties.DiskOnly(@"ServiceFiles\stale.txt")));
            Assert.False(environment.Volume(volume).IsDir("ServiceFiles"));
            Assert.Equal(target.Id.ToString(), environment.Storage.RunQuery(s => environment.CommonStorageOperations.GetServerConfigParam(s, "serviceFilesVolumeId")).Value);
            Assert.Equal(TaskStatusCode.Done, GetTask(task).StatusCode);
        }

        [Fact]
        public void TheEternalCleanerDeletesTheFoldersOfTasksGoneFromTheQueueAndWaitsForItsNextRound()
        {
            provider.CreateTaskCreator().CreateEternalCleaner();
            long alive = QueuedEntries().Single().ID;
            IFileSystem files = environment.Volume(volume);
            foreach (string folder in new[] { @"TaskTemp\" + alive, @"TaskTemp\999", @"Temp\998\5" })
            {
                files.CreateDirectory(FileProperties.DiskOnly(folder));
            }

            RunQueue();

            Assert.True(files.IsDir(@"TaskTemp\" + alive));
            Assert.False(files.IsDir(@"TaskTemp\999"));
            Assert.False(files.IsDir(@"Temp\998"));
            Assert.True(QueuedEntries().Single().DueDate > DateTime.UtcNow.AddMinutes(30));
        }

        [Fact]
        public void APolicyUpgradeWithoutReferenceCvdsMovesTheOthersAndLeavesTheReferenceOnesWithoutAFault()
        {
            var none = new ImageArea { IncludeList = new RulesDirectory[0], ExcludeList = new RulesDirectory[0] };
            Func<DesktopPolicy> rules = () => new DesktopPolicy { UnprotectedArea = none, BiRules = new BiRules { DoNotDownloadAsImageArea = none, HighestWinsArea = none } };
            var policies = provider.CreatePoliciesStore();
            PolicyIdentifier first = policies.AddPolicy(rules(), "office", "");
            Policy policy = environment.Storage.RunQuery(s => environment.CommonStorageOperations.GetPolicyByIdentifier(s, first, false));
            Pvd desk = Save(new Pvd { Name = "desk", Volume = volume, Policy = policy }), reference = Save(new Pvd { Name = "ref", Volume = volume, Policy = policy, Reference = true });
            Save(new Container { MachineName = "pc1", Pvd = desk, PvdId = desk.PvdId });
            Save(new Container { MachineName = "pc2", Pvd = reference, PvdId = reference.PvdId });
            PolicyIdentifier second = policies.UpdatePolicy(first, rules());

            new Management.Server.Server.Modules.AdminApiLogic().UpgradePolicy(second);

            Func<Pvd, ImageVersion> version = cvd => environment.Storage.RunQuery(s => s.Get<Pvd>(cvd.PvdId.Id).Policy.GetPolicyIdentifier().Version);
            Assert.Equal(new[] { second.Version, first.Version }, new[] { version(desk), version(reference) });
        }

        [Fact]
        public void ACvdIntegrityFixDropsTheFilesItCannotMendFromTheManifestWhichACheckLeavesAsItIs()
        {
            Func<Pvd, IFlatteningFileSystem> files = cvd => CvdAccessor.CreateMachineFileSystem(environment, cvd.PvdId, volume, environment.Volume(volume), null);
            Pvd upload = Save(new Pvd { Name = "upload", Volume = volume }), restore = Save(new Pvd { Name = "restore", Volume = volume });
            foreach (Pvd cvd in new[] { upload, restore })
            {
                IFlatteningFileSystem cvdFiles = files(cvd);
                WriteImage(cvdFiles.GetTempFileSystem(), new Dictionary<string, string> { { "a.txt", "intact" }, { "b.txt", "damaged!" }, { "c.txt", "gone" } },
                    new Dictionary<string, string> { { "a.txt", "intact" }, { "b.txt", "original" }, { "c.txt", "gone" } });
                cvdFiles.GetTempFileSystem().DeleteFile(new FileProperties { path = @"C\c.txt", type = FileType.PlainData });
                cvdFiles.CommitWithoutArchiving(new ImageVersion(1, 0));
            }
            Func<Pvd, CvdIntegrityMode, CvdIntegrityReport> run = (cvd, mode) =>
            {
                ReportId id = provider.GetReportsStore().GenerateCvdIntegrityReport(mode.ToString(), cvd.PvdId, mode, "admin", false);
                RunQueue();
                return (CvdIntegrityReport)provider.GetReportsStore().GetReportData(id);
            };
            Func<Pvd, IList<FileEntry>> manifestFiles = cvd => ManifestUtils.GetBinaryStreamingManifest(files(cvd).GetArchiveOpener(null), "manifest")
                .Where(n => n.Type == EntryType.File).Cast<FileEntry>().ToList();
            Func<CvdIntegrityReport, IEnumerable<string>> fixErrors = report => report.Messages.OfType<GeneralMessage>()
                .Where(m => m.MsgType == CvdIntegrityReportMessage.MessageType.FixError).Select(m => m.Message);

            CvdIntegrityReport check = run(upload, CvdIntegrityMode.CheckOnly);
            Assert.Equal(new[] { @"C:\a.txt", @"C:\b.txt", @"C:\c.txt" }, manifestFiles(upload).Select(f => f.Path));
            Assert.Empty(check.Messages.OfType<ManifestFixedMessage>());

            CvdIntegrityReport fix = run(upload, CvdIntegrityMode.FixForUpload);
            Assert.False(fix.Result);
            Assert.Collection(fixErrors(fix), m => Assert.Contains(@"C:\b.txt", m), m => Assert.Contains(@"C:\c.txt", m));
            Assert.StartsWith("manifest.", fix.Messages.OfType<ManifestFixedMessage>().Single().ManifestBackupPath);
            Assert.Equal(new[] { @"C:\a.txt" }, manifestFiles(upload).Select(f => f.Path));

            // For restore the damaged file keeps its entry with the signature of what is stored.
            fix = run(restore, CvdIntegrityMode.FixForRestore);
            Assert.Contains(@"C:\c.txt", fixErrors(fix).Single());
            Assert.Equal(new[] { @"C:\a.txt", @"C:\b.txt" }, manifestFiles(restore).Select(f => f.Path));
            Assert.Equal(DataSignature("damaged!"), manifestFiles(restore)[1].DataSignature);
        }

        [Fact]
        public void AnImportedVirtualDiskIsMountedAndTheFilesOfItsSvrootBecomeAnAppLayerWithItsManifest()
        {
            Directory.CreateDirectory(disk.Full(@"global\disks"));
            File.WriteAllText(disk.Full(@"global\disks\app.vhd"), "disk image");
            Directory.CreateDirectory(disk.Full(@"mounted\svroot\Program Files\app"));
            File.WriteAllText(disk.Full(@"mounted\svroot\Program Files\app\a.exe"), "program");
            Directory.CreateDirectory(disk.Full(@"mounted\System Volume Information"));
            File.WriteAllText(disk.Full(@"mounted\System Volume Information\tracking.log"), "system");
            environment.VirtualDiskMounter.VirtualDisks[@"disks\app.vhd"] = new MountedFileSystem(disk, "mounted");

            Task task = CreateTask(TaskName.VirtulDiskAppCapture);

            provider.CreateTaskCreator().CaptureVirtualDiskAppLayer(task, @"disks\app.vhd", "app", volume.Id, new[] { "KEY" });
            RunQueue();

            BaseImage layer = environment.Storage.RunQuery(s => s.CreateCriteria<BaseImage>().UniqueResult<BaseImage>());
            IManifest manifest = ManifestUtils.ReadManifest(new MountedFileSystem(environment.Volume(volume), layer.Path), "manifest");
            Assert.Equal(DataSignature("program"), ((FileEntry)manifest.GetNode(@"C:\Program Files\app\a.exe")).DataSignature);
            Assert.Equal(new[] { "Program Files" }, manifest.GetNode("C:").Entries.Select(e => e.Name));
            Assert.Equal("program", Read(environment.Volume(volume), layer.Path + @"\C:\Program Files\app\a.exe"));
            Assert.Equal(new object[] { 1L, 7L, false }, new object[] { layer.FileCount, layer.ByteCount, layer.Invisible });
            Assert.Empty(environment.VirtualDiskMounter.VirtualDisks);
            Assert.Equal(TaskStatusCode.Done, GetTask(task).StatusCode);
        }

        [Fact]
        public void ClonedLayersAllEndOnTheTargetVolume()
        {
            var target = Save(new Volume { Name = "second", Path = disk.Full("volume2") });
            var layers = new[] { 1, 2 }.Select(id => Save(new BaseImage { Name = "layer" + id, BIID = id, MajorVersion = 1, Volumes = new HashSet<Volume> { volume } })).ToList();
            foreach (BaseImage layer in layers)
            {
                WriteImage(new MountedFileSystem(environment.Volume(volume), layer.GetImageIdentifier().ConstructBiVersionPath()),
                    new Dictionary<string, string> { { "x.txt", layer.Name } }, new Dictionary<string, string> { { "x.txt", layer.Name } }, true);
            }
            Task task = CreateTask(TaskName.PrepareBi);

            provider.CreateTaskCreator().CloneBi(layers.Select(l => l.GetImageIdentifier()).ToList(), task, target);
            RunQueue();

            foreach (BaseImage layer in layers)
            {
                Assert.Contains(target.Id, environment.Storage.RunQuery(s => s.Get<BaseImage>(layer.ID).Volumes.Select(v => v.Id).ToList()));
                Assert.Equal(layer.Name, Read(environment.Volume(target), @"BI\" + layer.BIID + @"\1.0\C:\x.txt"));
            }
            Assert.Equal(TaskStatusCode.Done, GetTask(task).StatusCode);
        }

        [Fact]
        public void TheBackgroundSisCheckHasTheServersAndTheManagementNodesDropAnEntryItCannotReadFromTheirCaches()
        {
            var nodes = new[] { false, true }.Select(management => Save(new ServerNode { Server = "srv", Guid = Guid.NewGuid().ToString(), Management = management })).ToList();
            Signature sound = DataSignature("sound"), damaged = DataSignature("damaged");
            var server = new Volumes.VolumeMounter(environment);
            using (IFileStream cache = server.MountRawFileSystem(volume).CreateFile(FileProperties.DiskOnly(Volumes.PersistentSisEntriesCache.SisEntriesFileName)))
            {
                cache.Write(sound.Bytes, 0, Signature.Length);
                cache.Write(damaged.Bytes, 0, Signature.Length);
            }
            server.MountDedupFileSystem(volume);
            string soundEntry = disk.Full(volume.Path + @"\" + DedupFileSystem.GetSisPath(sound)), damagedEntry = disk.Full(volume.Path + @"\" + DedupFileSystem.GetSisPath(damaged));
            Directory.CreateDirectory(Path.GetDirectoryName(soundEntry));
            Directory.CreateDirectory(Path.GetDirectoryName(damagedEntry));
            File.WriteAllText(soundEntry, "sound");
            System.Diagnostics.Process.Start("ln", "-s gone " + damagedEntry).WaitForExit();
            var config = new Ralsalia.Common.ConfigEnvironments.StandaloneConfigEnvironmentProvider();
            config.SetConfigString("workTaskTimeSliceMs", "0");
            Ralsalia.Common.ConfigEnvironments.ConfigEnvironment.SetProvider(config);
            try
            {
                provider.CreateTaskCreator().CreateBackgroundSisIntegrity();
                RunQueue(maxRuns: 6);
            }
            finally
            {
                Ralsalia.Common.ConfigEnvironments.ConfigEnvironment.SetProvider(new Ralsalia.Common.ConfigEnvironments.EmptyConfigEnvironmentProvider());
            }
            IDictionary<int, IEnumerable<Signature>> data, meta;
            Message[] messages = nodes.Select(node => new MessageDequeuer(environment, node.ID).Peek()).ToArray();
            Assert.All(messages, m => Assert.Equal(MessageType.UpdatePersistentCaches, m?.MessageType));
            new VolumeSignatureContainer().DecodeSignatures(messages[1].SerializedData, out data, out meta);
            server.UpdatePersistentCaches(data, meta);
            environment.SignalShutdown();

            var kept = Volumes.PersistentSisEntriesCache.Load(server.MountRawFileSystem(volume), Volumes.PersistentSisEntriesCache.SisEntriesFileName);
            Assert.Equal(new[] { SisCheckResult.Found, SisCheckResult.NotFound }, new[] { kept.GetCachedResult(sound), kept.GetCachedResult(damaged) });
        }

        [Fact]
        public void ARevertedCvdHoldsTheSnapshotsFilesAtItsOwnMajorVersionAndKeepsItsFormerImageAsASnapshot()
        {
            var keepFive = new ConfigurationType { Name = ConfigParameter.ArchiveMaxSnapshotsLayer1, Value = "5" };
            PolicyIdentifier policy = provider.CreatePoliciesStore().AddPolicy(new DesktopPolicy { Configuration = new DesktopPolicyConfiguration { Config = new[] { keepFive } } }, "office", "");
            var cvd = Save(new Pvd { Name = "desk", Volume = volume, MachineVersion = new ImageVersion(7, 3), LastUploadTime = DateTime.UtcNow,
                                     Policy = environment.Storage.RunQuery(s => environment.CommonStorageOperations.GetPolicyByIdentifier(s, policy, false)) });
            IFlatteningFileSystem cvdFiles = CvdAccessor.CreateMachineFileSystem(environment, cvd.PvdId, volume, environment.Volume(volume), null);
            var snapshot = new Dictionary<string, string> { { "a.txt", "snapshot" } };
            WriteImage(cvdFiles.GetTempFileSystem(), snapshot, snapshot, inventory: new MachineInventory { BuildLabEx = "4.9" });
            byte[] info = new CvdObjectsSerializer().Serialize(new CvdObjects { Name = "desk" });
            using (IFileStream file = cvdFiles.GetTempFileSystem().CreateFile(FileProperties.DiskOnly("cvd.info")))
            {
                file.Write(info, 0, info.Length);
            }
            cvdFiles.CommitWithoutArchiving(new ImageVersion(4, 9));
            cvdFiles.MarkAsArchive(new ArchiveInfo(new ImageVersion(4, 9), DateTime.UtcNow.AddDays(-1)),
                environment.ServerCvdUtils.CreatePolicyBasedConfigEnvironment(environment, environment.Storage.RunQuery(s => s.Get<Pvd>(cvd.PvdId.Id))));
            var current = new Dictionary<string, string> { { "a.txt", "current" }, { "b.txt", "added" } };
            WriteImage(cvdFiles.GetTempFileSystem(), current, current, inventory: new MachineInventory { BuildLabEx = "7.3" });
            cvdFiles.CommitWithoutArchiving(new ImageVersion(7, 3));
            Task task = CreateTask(TaskName.RevertCvd);

            ExtendedArchiveInfo archive = new ExtendedArchiveInfoFetcher(environment).GetExtendedInfo(cvdFiles.GetArchivedVersions(), cvdFiles).Single();
            provider.CreateTaskCreator().RevertCvd(cvd.PvdId, archive, task, null, false);
            RunQueue();

            Assert.Equal(TaskStatusCode.Done, GetTask(task).StatusCode);
            Assert.Equal(new ImageVersion(7, 9), environment.Storage.RunQuery(s => s.Get<Pvd>(cvd.PvdId.Id)).MachineVersion);
            Assert.Equal("snapshot", Read(cvdFiles.GetLayeredFileOpener(), @"C\a.txt"));
            Assert.Null(cvdFiles.GetLayeredFileOpener().OpenFileRead(new FileProperties { path = @"C\b.txt", type = FileType.PlainData }));
            Assert.Equal(new[] { new ImageVersion(7, 3), new ImageVersion(4, 9) }, cvdFiles.GetArchivedVersions().Select(a => a.Version));
            IManifest manifest = ManifestUtils.ReadManifest(cvdFiles.GetLayeredFileOpener(), "manifest");
            Assert.Equal(new object[] { DataSignature("snapshot"), null }, new object[] { ((FileEntry)manifest.GetNode(@"C\a.txt")).DataSignature, manifest.GetNode(@"C\b.txt") });
            Assert.Equal("4.9", new FileSystemStorageWrapper(environment).GetCvdInventory(cvd.PvdId, volume).BuildLabEx);
        }

        [Fact]
        public void ALayerCapturedFromAReferenceCvdHoldsTheInventoryTheCvdUploadedAndALayerOnNoVolumeHasNone()
        {
            var cvd = Save(new Pvd { Name = "gold", Volume = volume, Reference = true });
            Save(new Container { MachineName = "pc", Pvd = cvd, PvdId = cvd.PvdId });
            var layer = Save(new BaseImage { Name = "office", BIID = 4, MajorVersion = 2, MinorVersion = 1, Invisible = true });
            Task task = CreateTask(TaskName.CaptureBI);
            provider.CreateTaskCreator().CaptureBi(layer.GetImageIdentifier(), cvd.PvdId, layer.Name, task);
            RunQueue(maxRuns: 3);
            IFlatteningFileSystem cvdFiles = CvdAccessor.CreateMachineFileSystem(environment, cvd.PvdId, volume, environment.Volume(volume), null);
            var files = new Dictionary<string, string> { { "a.txt", "gold" } };
            WriteImage(cvdFiles.GetTempFileSystem(), files, files, inventory: new MachineInventory { Sid = "S-1-5-21-7" });
            cvdFiles.CommitWithoutArchiving(new ImageVersion(1, 0));
            var server = new ServerStorageOperations(environment.CommonStorageOperations);
            environment.Storage.RunUpdate(s => server.AddPendingCommit(s, cvd, new EndPointImageInfo(), true));
            environment.Storage.RunUpdate(s => server.ResetCvdPendingCommit(s, cvd, true));
            RunQueue();

            var wrapper = new FileSystemStorageWrapper(environment);
            Assert.Equal(TaskStatusCode.Done, GetTask(task).StatusCode);
            Assert.Equal("S-1-5-21-7", wrapper.GetBiInventory(layer.GetImageIdentifier())?.Sid);
            Assert.Null(wrapper.GetBiInventory(new ImageIdentifier(layer.BIID + 1, new ImageVersion(1, 0))));
        }
    }
}
