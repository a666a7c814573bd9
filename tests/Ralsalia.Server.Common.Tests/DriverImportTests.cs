using System;
using System.IO;
using System.Linq;
using Moq;
using NHibernate;
using Ralsalia.Agent.Tests;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common.BackRunner;
using Ralsalia.Server.Common.BackRunner.Drivers;
using Ralsalia.Server.Common.BackRunner.Scanners;
using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Environments;
using Xunit;

namespace Ralsalia.Server.Common.Tests
{
    public class DriverImportTests : IDisposable
    {
        /// <summary>
        /// The disk under a folder, listing folder contents as a native file system does.
        /// </summary>
        private class SourceFileSystem : MountedFileSystem
        {
            public SourceFileSystem(IFileSystem disk) : base(disk, "src") { }

            public override System.Collections.Generic.IEnumerable<FileEntryInfo> EnumerateDirectoryContents(string dirPath)
            {
                return ListDirectories(dirPath).Select(d => FileEntryInfo.DirInfo(d, DateTime.UtcNow, DateTime.UtcNow, DateTime.UtcNow))
                    .Concat(ListFiles(dirPath).Select(f => FileEntryInfo.FileInfo(f, 0, DateTime.UtcNow, DateTime.UtcNow, DateTime.UtcNow)));
            }
        }

        private readonly DiskFileSystem disk = new DiskFileSystem();

        public void Dispose()
        {
            disk.Dispose();
        }

        private void Put(string path, string text)
        {
            File.WriteAllText(disk.Full(path), text);
        }

        [Fact]
        public void ImportedDriversGoIntoTheFolderAndTheirFilesOnceUnderTheirLogicalId()
        {
            Directory.CreateDirectory(disk.Full(@"src\net\x64"));
            Put(@"src\net\a.inf", "[Version]");
            Put(@"src\net\b.inf", "[Version] b");
            Put(@"src\net\x64\a.sys", "driver");
            Put(@"src\bad.inf", "?");
            var parser = new Mock<IInfParser>();
            parser.Setup(p => p.Parse(It.IsAny<string>())).Returns((string path) =>
            {
                if (File.ReadAllText(path) == "?")
                {
                    throw new InvalidDataException();
                }
                return new InfInfo { ClassName = "Net", PnpIds = new[] { "PCI\\VEN_1", "PCI\\VEN_2" } };
            });
            var folder = new Folder { Drivers = new System.Collections.Generic.HashSet<Driver>() };
            var operations = new Mock<ICommonStorageOperations>();
            operations.Setup(o => o.GetFolders(It.IsAny<ISession>(), It.IsAny<System.Collections.Generic.IEnumerable<FolderId>>())).Returns(new[] { folder });
            var session = new Mock<ISession>();
            var storage = new Mock<IStorage>();
            storage.Setup(s => s.RunQuery(It.IsAny<Func<ISession, bool>>())).Returns((Func<ISession, bool> f) => f(session.Object));
            storage.Setup(s => s.RunUpdate(It.IsAny<Action<ISession>>())).Callback((Action<ISession> a) => a(session.Object));
            var mounter = new Mock<IVolumeMounter>();
            mounter.Setup(m => m.MountDedupFileSystem(It.IsAny<Volume>())).Returns(new MountedFileSystem(disk, "service"));
            var environment = Mock.Of<IServerCommonEnvironment>(e => e.Storage == storage.Object && e.CommonStorageOperations == operations.Object && e.VolumeMounter == mounter.Object);
            var state = new ImportDriversSerializedState { sourceRoot = "src", folderId = new FolderId(1), logicalId = Signature.NullSignature, badInfPaths = new System.Collections.Generic.List<string>() };
            int logicalIds = 0;
            Func<string, Signature> newLogicalId = basePath =>
            {
                state.logicalId = new Signature(++logicalIds, 1);
                state.logicalBasePath = basePath;
                return state.logicalId;
            };
            var scanner = new ImportDriverScanner(environment, new SourceFileSystem(disk), new InfSignatureCalc(disk),
                                                  new DriverParser(parser.Object, disk), state, newLogicalId, 5);

            new IterativeScanner(scanner, scanner, new UnboundedTaskBound()).Scan(null, new DummyQueueStatus());

            Assert.Equal(2, state.numOfImportedInfs);
            Assert.Equal(new[] { "bad.inf" }, state.badInfPaths);
            Assert.Equal(1, logicalIds);
            Assert.Equal(2, folder.Drivers.Count);
            Driver driver = folder.Drivers.Single(d => d.InfFileName == "a.inf");
            Assert.Equal(state.logicalId, driver.LogicalId);
            Assert.Equal("PCI\\VEN_1;PCI\\VEN_2", driver.PnpIds);
            session.Verify(s => s.Save(It.IsAny<Driver>()), Times.Exactly(2));
            string stored = @"service\ServiceFiles\Drv\" + state.logicalId.ToNormalizedString();
            Assert.Equal("driver", File.ReadAllText(disk.Full(stored + @"\x64\a.sys")));
            IManifest manifest = ManifestUtils.ReadManifest(disk, stored + @"\" + StaticUtils.GetDriverManifestPath(state.logicalId));
            Assert.Contains(manifest.OfType<FileEntry>(), f => f.Name == "a.sys" && f.Size == 6);
        }
    }
}
