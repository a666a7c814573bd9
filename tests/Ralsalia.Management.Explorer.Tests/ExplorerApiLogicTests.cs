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
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Time;
using Ralsalia.Management.Common;
using Ralsalia.Management.Explorer.CvdExplorer;
using Ralsalia.Management.Explorer.Sessions;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Management.Server.Server;
using Ralsalia.Server.Common.Management.Server.Server.Modules;
using Ralsalia.Server.Common.UserProfiles;
using Xunit;

namespace Ralsalia.Management.Explorer.Tests
{
    /// <summary>
    /// The explorer's calls as the published service makes them: ExplorerApiLogic over the
    /// environment's validator, session manager, CvdExplorer and path translators, with the
    /// database and the CVD's file accessor standing in.
    /// </summary>
    public class ExplorerApiLogicTests : IDisposable
    {
        private const string UserSid = "S-1-5-21-1-2-3-1001";
        private static readonly User Admin = new User("DOM\\admin", "S-1-5-21-1-2-3-500", true);
        private static readonly User Owner = new User("DOM\\user", UserSid, false);

        private readonly StandaloneConfigEnvironmentProvider config = new StandaloneConfigEnvironmentProvider();
        private readonly Mock<IManagementStorageOperations> operations = new Mock<IManagementStorageOperations>();
        private readonly Mock<IAuditEventGenerator> audit = new Mock<IAuditEventGenerator>();
        private readonly Mock<IExplorerFileAccessor> files = new Mock<IExplorerFileAccessor>();
        private readonly Mock<IServerRefresher> refresher = new Mock<IServerRefresher>();
        private readonly Pvd cvd = new Pvd { PvdId = new PvdId(7), Name = "cvd7", Users = new List<CvdUserProfile>() };
        private readonly ExplorerApiLogic logic;

        public ExplorerApiLogicTests()
        {
            ConfigEnvironment.SetProvider(config);
            var storage = new Mock<IStorage>();
            storage.Setup(s => s.RunQuery(It.IsAny<Func<ISession, CvdAccessInfo>>(), It.IsAny<IsolationLevel>()))
                .Returns((Func<ISession, CvdAccessInfo> query, IsolationLevel level) => query(null));
            storage.Setup(s => s.RunQuery(It.IsAny<Func<ISession, IList<Pvd>>>())).Returns((Func<ISession, IList<Pvd>> query) => query(null));
            storage.Setup(s => s.RunUpdate(It.IsAny<Action<ISession>>())).Callback((Action<ISession> update) => update(null));
            operations.Setup(o => o.GetCvdsWithContainersAndVolumesAndObjects(null, It.IsAny<IList<PvdId>>())).Returns(new List<Pvd> { cvd });
            operations.Setup(o => o.GetUserCvds(null, UserSid, It.IsAny<int>())).Returns(new List<Pvd> { cvd });

            var provider = new Mock<IExplorerEnvironmentProvider>();
            provider.Setup(p => p.Storage).Returns(storage.Object);
            provider.Setup(p => p.ManagementStorageOperations).Returns(operations.Object);
            provider.Setup(p => p.Validator).Returns(new ExplorerValidator(storage.Object, operations.Object, new Mock<ISimpleValidations>().Object));
            provider.Setup(p => p.AuditEventGenerator).Returns(audit.Object);
            provider.Setup(p => p.FileAccessor).Returns(files.Object);
            provider.Setup(p => p.SessionManager).Returns(new SessionManager(new RealTimeService()));
            provider.Setup(p => p.ServerRefresher).Returns(refresher.Object);
            provider.Setup(p => p.CvdExplorer).Returns(new CvdExplorer.CvdExplorer(provider.Object));
            provider.Setup(p => p.CreatePathTranslator(It.IsAny<CvdAccessInfo>(), It.IsAny<ImageVersion>(), It.IsAny<ServerEventMajorCode>()))
                .Returns((CvdAccessInfo info, ImageVersion version, ServerEventMajorCode code) => new PathTranslatorFactory(files.Object).CreatePathTranslator(info, version, code));
            ExplorerEnvironment.SetProvider(provider.Object);
            logic = new ExplorerApiLogic();
        }

        public void Dispose()
        {
            ConfigEnvironment.SetProvider(new EmptyConfigEnvironmentProvider());
        }

        /// <summary>
        /// Each listing is read afresh, as from the manifest, since the explorer shifts its times.
        /// </summary>
        private void Listing(string path, params Func<ManagementFileSystemElementInfo>[] entries)
        {
            files.Setup(f => f.GetDirectoryContents(cvd, null, path, It.IsAny<string>())).Returns(() => new DirContentsWithArchiveInfo(null, entries.Select(e => e()).ToList()));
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

        [Fact]
        public void AnAdminBrowsesAnyFolderAndEachCvdIsAuditedOncePerSession()
        {
            Listing("C\\Users", () => new ManagementDirectoryInfo { Name = "u" }, () => new ManagementFileInfo { Name = "a.txt", Size = 3 });

            DirectoryContents contents = logic.ListDirectoryContents(Admin, cvd.PvdId, null, "C\\Users");
            logic.ListDirectoryContents(Admin, cvd.PvdId, null, "C\\Users");

            Assert.Equal("u", contents.Directories.Single().Name);
            Assert.Equal(3, contents.Files.Single().Size);
            Assert.Equal("cvd7", contents.Cvd.Name);
            audit.Verify(a => a.AuditWebAdminAccessCvd(cvd), Times.Once());
        }

        [Fact]
        public void AUserSeesTheirProfileFoldersAndBrowsesThroughThemToTheRealPath()
        {
            config.SetConfigString("enableWebAccess", "true");
            AddOwnerProfile();
            Listing("C\\Users\\u\\Documents\\Work", () => new ManagementFileInfo { Name = "plan.doc" });

            DirectoryContents root = logic.ListDirectoryContents(Owner, cvd.PvdId, null, "");
            DirectoryContents work = logic.ListDirectoryContents(Owner, cvd.PvdId, null, "My Documents\\Work");

            Assert.Equal(new[] { "Desktop", "Favorites", "My Documents" }, root.Directories.Select(d => d.Name).ToArray());
            Assert.Equal("plan.doc", work.Files.Single().Name);
            files.Verify(f => f.GetDirectoryContents(cvd, null, "C\\Users\\u\\Documents\\Work", UserSid));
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
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            try
            {
                File.WriteAllText(Path.Combine(dir, "a.txt"), "alpha");
                File.WriteAllBytes(Path.Combine(dir, "b.bin"), Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray());
                files.Setup(f => f.GetEntryType(cvd, null, "C\\a.txt", null)).Returns(EntryType.File);
                files.Setup(f => f.GetEntryType(cvd, null, "C\\d", null)).Returns(EntryType.Directory);
                files.Setup(f => f.GetEntryType(cvd, null, "C\\d\\b.bin", null)).Returns(EntryType.File);
                Listing("C\\d", () => new ManagementFileInfo { Name = "b.bin" });
                files.Setup(f => f.OpenFileStream(cvd, null, It.IsAny<string>(), null)).Returns((Pvd c, ImageVersion v, string path, string sid) =>
                    new ManagedFileStream(path, new FileStream(Path.Combine(dir, path.Substring(path.LastIndexOf('\\') + 1)), FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true)));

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
                audit.Verify(a => a.AuditWebAdminDownloadFiles(cvd, new[] { "C:\\a.txt", "C:\\d\\b.bin", "C:\\d" }));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void EnablingWebAccessStoresTheSettingAndTellsTheOtherServers()
        {
            Assert.True(logic.EnableWebAccess());

            operations.Verify(o => o.SetConfigParam(null, "enableWebAccess", "true"));
            refresher.Verify(r => r.BroadcastRefreshMessage());
        }
    }
}
