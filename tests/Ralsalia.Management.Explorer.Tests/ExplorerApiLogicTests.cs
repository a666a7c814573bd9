using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Ionic.Zip;
using Moq;
using NHibernate;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Events;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Time;
using Ralsalia.Management.Common;
using Ralsalia.Management.Explorer.CvdExplorer;
using Ralsalia.Management.Explorer.Sessions;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common;
using Ralsalia.Common;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Ralsalia.Server.Common.Management.Server.BackRunner;
using Ralsalia.Server.Common.MessageQueue;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Volumes;
using Ralsalia.Server.Common.Management.Server.Server;
using Ralsalia.Server.Common.Management.Server.Server.Modules;
using Ralsalia.Server.Common.UserProfiles;
using Xunit;

using ManifestTree = Ralsalia.Common.Manifest.Manifest;

namespace Ralsalia.Management.Explorer.Tests
{
    /// <summary>
    /// The explorer's calls as the published service makes them: ExplorerApiLogic over the
    /// environments the management server builds (ManagementEnvironmentProvider and
    /// RealExplorerEnvironmentProvider over the server's common environment, whose validations are
    /// the real ones), with the database, the volume mounter and the CVD's file system standing
    /// in; the CVD's manifest is a binary manifest file and its files are read from the test folder.
    /// </summary>
    public class ExplorerApiLogicTests : IDisposable
    {
        private const string UserSid = "S-1-5-21-1-2-3-1001";
        private static readonly User Admin = new User("DOM\\admin", "S-1-5-21-1-2-3-500", true);
        private static readonly User Owner = new User("DOM\\user", UserSid, false);

        private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly ManifestTree manifest = new ManifestTree();
        private readonly StandaloneConfigEnvironmentProvider config = new StandaloneConfigEnvironmentProvider();
        private readonly Mock<IManagementStorageOperations> operations = new Mock<IManagementStorageOperations>();
        private readonly Mock<IServerCommonEnvironment> environment = new Mock<IServerCommonEnvironment> { DefaultValue = DefaultValue.Mock };
        private readonly Pvd cvd = new Pvd { PvdId = new PvdId(7), Name = "cvd7", MachineVersion = new ImageVersion(2, 0), Users = new List<CvdUserProfile>() };
        private readonly ExplorerApiLogic logic;

        public ExplorerApiLogicTests()
        {
            Directory.CreateDirectory(dir);
            ConfigEnvironment.SetProvider(config);
            var storage = new Mock<IStorage>();
            storage.Setup(s => s.RunQuery(It.IsAny<Func<ISession, CvdAccessInfo>>(), It.IsAny<IsolationLevel>()))
                .Returns((Func<ISession, CvdAccessInfo> query, IsolationLevel level) => query(null));
            storage.Setup(s => s.RunQuery(It.IsAny<Func<ISession, IList<Pvd>>>())).Returns((Func<ISession, IList<Pvd>> query) => query(null));
            storage.Setup(s => s.RunUpdate(It.IsAny<Action<ISession>>())).Callback((Action<ISession> update) => update(null));
            operations.Setup(o => o.GetCvdsWithContainersAndVolumesAndObjects(null, It.IsAny<IList<PvdId>>())).Returns(new List<Pvd> { cvd });
            operations.Setup(o => o.GetUserCvds(null, UserSid, It.IsAny<int>())).Returns(new List<Pvd> { cvd });

            var manifestFile = new Mock<IFileOpener>();
            manifestFile.Setup(f => f.OpenFileRead(It.IsAny<FileProperties>()))
                .Returns((FileProperties file) => new ManagedFileStream(file.path, new FileStream(Path.Combine(dir, file.path.Substring(file.path.LastIndexOf('\\') + 1)),
                                                                                                  FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true)));
            var machine = new Mock<IFlatteningFileSystem>();
            machine.Setup(m => m.GetArchiveOpener(null)).Returns(manifestFile.Object);
            machine.Setup(m => m.GetCombinedArchiveOpener(null)).Returns(new CombinedFileOpener(manifestFile.Object, null));
            var accessors = new Mock<ICvdAccessorCreator>();
            accessors.Setup(a => a.CreateCvdAccessor(cvd, cvd.Volume, It.IsAny<IFileSystem>(), It.IsAny<IDedupIndex>()))
                .Returns(Mock.Of<ICvdAccessor>(a => a.MachineFileSystem == machine.Object));

            environment.Setup(e => e.Storage).Returns(storage.Object);
            environment.Setup(e => e.ManagementStorageOperations).Returns(operations.Object);
            environment.Setup(e => e.SimpleValidations).Returns(new SimpleValidations(environment.Object));
            environment.Setup(e => e.CvdAccessorCreator).Returns(accessors.Object);
            ManagementEnvironment.SetProvider(new ManagementEnvironmentProvider(environment.Object, null));
            ExplorerEnvironment.SetProvider(new RealExplorerEnvironmentProvider(environment.Object));
            logic = new ExplorerApiLogic();
        }

        public void Dispose()
        {
            ConfigEnvironment.SetProvider(new EmptyConfigEnvironmentProvider());
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// The CVD's manifest as the desktop uploaded it, written where the CVD's file system keeps it.
        /// </summary>
        private void Upload()
        {
            manifest.SignManifest();
            using (var file = File.Create(Path.Combine(dir, "manifest")))
            {
                new BinaryManifestWriter().Write(manifest, file);
            }
        }

        private EntryContainer Folder(string path)
        {
            string[] parts = path.Split('\\');
            EntryContainer folder = (EntryContainer)manifest.GetEntry(parts[0]) ?? manifest.AddVolume(parts[0]);
            foreach (string part in parts.Skip(1))
            {
                folder = (EntryContainer)folder.GetEntry(part) ?? folder.AddDirectoryEntry(part);
            }
            return folder;
        }

        private void AddOwnerProfile()
        {
            var profile = new UserProfileInfo
            {
                Documents = new UserProfileInfo.ShellLibrary { DisplayName = "Documents", Folders = { new UserProfileInfo.ShellFolder { DisplayName = "My Documents", Path = "C\\Users\\u\\Documents" } } },
                Videos = new UserProfileInfo.ShellLibrary(),
                Pictures = new UserProfileInfo.ShellLibrary(),
                Music = new UserProfileInfo.ShellLibrary(),
                Favorites = new UserProfileInfo.ShellFolder { DisplayName = "Favorites", Path = "C\\Users\\u\\Favorites" },
                Desktop = new UserProfileInfo.ShellFolder { DisplayName = "Desktop", Path = "C\\Users\\u\\Desktop" }
            };
            cvd.Users.Add(new CvdUserProfile { LocalSid = UserSid, ProfileInfo = UserProfileInfoSerializer.Serialize(profile) });
        }

        private void VerifyAudited(AuditEventCodes code, Times times)
        {
            operations.Verify(o => o.AddAuditEvents(null, It.Is<IList<AuditEvent>>(events => events.Single().Operation.Id == (long)code)), times);
        }

        [Fact]
        public void AnAdminBrowsesAnyFolderAndEachCvdIsAuditedOncePerSession()
        {
            EntryContainer users = Folder("C\\Users");
            users.AddDirectoryEntry("u");
            users.AddFileEntry("a.txt").Size = 3;
            Upload();

            DirectoryContents contents = logic.ListDirectoryContents(Admin, cvd.PvdId, null, "C\\Users");
            logic.ListDirectoryContents(Admin, cvd.PvdId, null, "C\\Users");

            Assert.Equal("u", contents.Directories.Single().Name);
            Assert.Equal(3, contents.Files.Single().Size);
            Assert.Equal("cvd7", contents.Cvd.Name);
            VerifyAudited(AuditEventCodes.WEB_ADMIN_ACCESS_CVD, Times.Once());
        }

        [Fact]
        public void AUserSeesTheirProfileFoldersAndBrowsesThroughThemToTheRealPath()
        {
            config.SetConfigString("enableWebAccess", "true");
            AddOwnerProfile();
            Folder("C\\Users\\u\\Documents\\Work").AddFileEntry("plan.doc");
            Folder("C\\Users\\u\\Documents\\Private").AddFileEntry("diary.doc");
            Upload();

            DirectoryContents root = logic.ListDirectoryContents(Owner, cvd.PvdId, null, "");
            DirectoryContents work = logic.ListDirectoryContents(Owner, cvd.PvdId, null, "My Documents\\Work");

            Assert.Equal(new[] { "Desktop", "Favorites", "My Documents" }, root.Directories.Select(d => d.Name).ToArray());
            Assert.Equal("plan.doc", work.Files.Single().Name);
            Assert.Equal(new[] { "Private", "Work" }, logic.ListDirectoryContents(Owner, cvd.PvdId, null, "My Documents").Directories.Select(d => d.Name).OrderBy(n => n).ToArray());
            Assert.Throws<FaultException<ManagementServerFaultCode>>(() => logic.ListDirectoryContents(Owner, cvd.PvdId, null, "Music"));
        }

        [Fact]
        public void AUserIsRefusedWhileWebAccessIsOffOrWhenTheCvdHasNoProfileOfTheirs()
        {
            AddOwnerProfile();
            var off = Assert.Throws<FaultException<ManagementServerFaultCode>>(() => logic.ListDirectoryContents(Owner, cvd.PvdId, null, ""));
            Assert.Equal(ServerEventMinorCode.ExplorerWebAccessNotEnabled, off.Detail.MinorCode);
            Assert.Throws<FaultException<ManagementServerFaultCode>>(() => logic.Login(Owner));

            config.SetConfigString("enableWebAccess", "true");
            var stranger = new User("DOM\\other", "S-1-5-21-1-2-3-1002", false);
            var notFound = Assert.Throws<FaultException<ManagementServerFaultCode>>(() => logic.ListDirectoryContents(stranger, cvd.PvdId, null, ""));
            Assert.Equal(ServerEventMinorCode.UserNotFound, notFound.Detail.MinorCode);
        }

        [Fact]
        public void DownloadingAFileAndAFolderGivesOneZipOfThem()
        {
            File.WriteAllText(Path.Combine(dir, "a.txt"), "alpha");
            File.WriteAllBytes(Path.Combine(dir, "b.bin"), Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray());
            Folder("C").AddFileEntry("a.txt").DataSignature = new Signature(1, 1);
            Folder("C\\d").AddFileEntry("b.bin").DataSignature = new Signature(2, 2);
            Upload();
            {
                var zip = new MemoryStream();
                using (Stream download = logic.DownloadFiles(Admin, cvd.PvdId, null, new[] { "C\\a.txt", "C\\d" }))
                {
                    download.CopyTo(zip);
                }

                using (ZipFile archive = ZipFile.Read(new MemoryStream(zip.ToArray())))
                {
                    var a = new MemoryStream();
                    archive["a.txt"].Extract(a);
                    Assert.Equal("alpha", System.Text.Encoding.ASCII.GetString(a.ToArray()));
                    var b = new MemoryStream();
                    archive["d/b.bin"].Extract(b);
                    Assert.Equal(300000, b.Length);
                    Assert.Equal(299999 % 256, b.ToArray()[299999]);
                }
                operations.Verify(o => o.AddAuditEvents(null, It.Is<IList<AuditEvent>>(events =>
                    events.Single().Operation.Id == (long)AuditEventCodes.WEB_ADMIN_DOWNLOAD_FILE && events.Single().Details == "C:\\a.txt, C:\\d\\b.bin, C:\\d")));
            }
        }

        [Fact]
        public void EnablingWebAccessStoresTheSettingAndTellsTheOtherServers()
        {
            environment.Setup(e => e.CommonStorageOperations.GetServerList(null)).Returns(new List<ServerNode> { new ServerNode { ID = 3 } });

            Assert.True(logic.EnableWebAccess());

            operations.Verify(o => o.SetConfigParam(null, "enableWebAccess", "true"));
            Mock.Get(environment.Object.CreateMessageEnqueuer()).Verify(q => q.EnqueueMessage(MessageType.RefreshServer, 3, null));
        }
    }
}
