using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Ionic.Zip;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Events;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Agent.Tests;
using Ralsalia.Server.Common.Tests;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Ralsalia.Server.Common.MessageQueue;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Management.Server.Server;
using Ralsalia.Server.Common.UserProfiles;
using Xunit;

using ManifestTree = Ralsalia.Common.Manifest.Manifest;

namespace Ralsalia.Management.Explorer.Tests
{
    /// <summary>
    /// The explorer's calls as the published service makes them: ExplorerApiLogic over the
    /// environments the management server builds (ManagementEnvironmentProvider and
    /// RealExplorerEnvironmentProvider over the server's common environment), on the shipped
    /// mappings in a SQLite file and a volume in a folder, where the CVD's image is committed
    /// through the server's CVD accessor.
    /// </summary>
    public class ExplorerApiLogicTests : IDisposable
    {
        /// <summary>
        /// The server's common environment as the management server runs it, as server 1.
        /// </summary>
        private class ServerEnvironment : ServerServiceCommonEnvironment
        {
            public ServerEnvironment(IDatabaseEnvironment database)
                : base(database, null, 1)
            {
            }
        }

        private const string UserSid = "S-1-5-21-1-2-3-1001";
        private static readonly User Admin = new User("DOM\\admin", "S-1-5-21-1-2-3-500", true);
        private static readonly User Owner = new User("DOM\\user", UserSid, false);

        // The refresh is queued for each server on a connection of its own while the server list's
        // transaction is open.
        private readonly SqliteDatabase sqlite = new SqliteDatabase(writeAheadLog: true);
        private readonly DiskFileSystem disk = new DiskFileSystem();
        private readonly ManifestTree manifest = new ManifestTree();
        private readonly StandaloneConfigEnvironmentProvider config = new StandaloneConfigEnvironmentProvider();
        private readonly ServerEnvironment environment;
        private readonly Pvd cvd;
        private readonly IFlatteningFileSystem image;
        private readonly ExplorerApiLogic logic;

        public ExplorerApiLogicTests()
        {
            ConfigEnvironment.SetProvider(config);
            environment = new ServerEnvironment(sqlite.Environment);
            environment.InitGlobalFileSystems(disk, null);
            ManagementEnvironment.SetProvider(new ManagementEnvironmentProvider(environment, null));
            ExplorerEnvironment.SetProvider(new RealExplorerEnvironmentProvider(environment));
            var volume = Save(new Volume { Name = "volume", Path = disk.Full("volume") });
            cvd = Save(new Pvd { Name = "cvd7", MachineVersion = new ImageVersion(2, 0), Volume = volume });
            image = environment.CvdAccessorCreator.CreateCvdAccessor(cvd, volume, environment.VolumeMounter.MountDedupFileSystem(volume),
                                                                     environment.VolumeMounter.MountDedupIndex(volume)).MachineFileSystem;
            logic = new ExplorerApiLogic();
        }

        public void Dispose()
        {
            ConfigEnvironment.SetProvider(new EmptyConfigEnvironmentProvider());
            disk.Dispose();
            sqlite.Dispose();
        }

        private T Save<T>(T entity)
        {
            environment.Storage.RunUpdate(s => s.Save(entity));
            return entity;
        }

        /// <summary>
        /// A file of the CVD's image, written where the desktop's upload puts it and listed in the
        /// manifest with its size and the signature of its content.
        /// </summary>
        private void AddFile(string path, byte[] content)
        {
            FileEntry entry = Folder(path.Substring(0, path.LastIndexOf('\\'))).AddFileEntry(path.Substring(path.LastIndexOf('\\') + 1));
            entry.Size = content.Length;
            using (var calc = new SignatureCalc())
            {
                calc.ProcessBlock(content, 0, content.Length);
                entry.DataSignature = calc.FinishCalculation();
            }
            using (IFileStream file = image.GetTempFileSystem().CreateFile(new FileProperties { path = path, type = FileType.PlainData }))
            {
                file.Write(content, 0, content.Length);
            }
        }

        /// <summary>
        /// The CVD's image with its manifest, committed as the upload commits it.
        /// </summary>
        private void Upload()
        {
            manifest.SignManifest();
            ManifestUtils.WriteManifest(manifest, image.GetTempFileSystem(), "manifest");
            image.CommitWithoutArchiving(cvd.MachineVersion);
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
            Save(new CvdUserProfile(cvd.PvdId, UserSid, "user", null, null, UserProfileInfoSerializer.Serialize(profile)));
        }

        /// <summary>
        /// The details of the audit events of the kind given, as the database holds them.
        /// </summary>
        private string[] Audited(AuditEventCodes code)
        {
            return environment.Storage.RunQuery(s => s.CreateCriteria<AuditEvent>().List<AuditEvent>())
                .Where(e => e.Operation.Id == (long)code).Select(e => e.Details).ToArray();
        }

        [Fact]
        public void AnAdminBrowsesAnyFolderAndEachCvdIsAuditedOncePerSession()
        {
            Folder("C\\Users\\u");
            AddFile("C\\Users\\a.txt", new byte[3]);
            Upload();

            DirectoryContents contents = logic.ListDirectoryContents(Admin, cvd.PvdId, null, "C\\Users");
            logic.ListDirectoryContents(Admin, cvd.PvdId, null, "C\\Users");

            Assert.Equal("u", contents.Directories.Single().Name);
            Assert.Equal(3, contents.Files.Single().Size);
            Assert.Equal("cvd7", contents.Cvd.Name);
            Assert.Equal(new[] { "cvd7" }, Audited(AuditEventCodes.WEB_ADMIN_ACCESS_CVD));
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
            byte[] big = Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray();
            AddFile("C\\a.txt", System.Text.Encoding.ASCII.GetBytes("alpha"));
            AddFile("C\\b.bin", System.Text.Encoding.ASCII.GetBytes("the other b.bin"));
            AddFile("C\\d\\b.bin", big);
            Upload();

            var zip = new MemoryStream();
            using (Stream download = logic.DownloadFiles(Admin, cvd.PvdId, null, new[] { "C\\a.txt", "C\\d" }))
            {
                download.CopyTo(zip);
            }

            using (ZipFile archive = ZipFile.Read(new MemoryStream(zip.ToArray())))
            {
                Assert.Equal(new[] { "a.txt", "d/", "d/b.bin" }, archive.EntryFileNames.OrderBy(n => n).ToArray());
                var a = new MemoryStream();
                archive["a.txt"].Extract(a);
                Assert.Equal("alpha", System.Text.Encoding.ASCII.GetString(a.ToArray()));
                var b = new MemoryStream();
                archive["d/b.bin"].Extract(b);
                Assert.Equal(big, b.ToArray());
            }
            Assert.Equal(new[] { "C:\\a.txt, C:\\d\\b.bin, C:\\d" }, Audited(AuditEventCodes.WEB_ADMIN_DOWNLOAD_FILE));
        }

        [Fact]
        public void EnablingWebAccessStoresTheSettingAndTellsTheOtherServers()
        {
            var node = Save(new ServerNode { Server = "srv", Guid = Guid.NewGuid().ToString() });

            Assert.True(logic.EnableWebAccess());

            Assert.Equal("true", environment.Storage.RunQuery(s => environment.CommonStorageOperations.GetServerConfigParam(s, "enableWebAccess")).Value);
            Message refresh = environment.Storage.RunQuery(s => s.CreateCriteria<Message>().List<Message>()).Single();
            Assert.Equal(new object[] { MessageType.RefreshServer, node.ID }, new object[] { refresh.MessageType, refresh.Destination });
        }
    }
}
