using System.Text;
using Moq;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.Management.Server.Server;
using Xunit;

namespace Ralsalia.Server.Common.Tests
{
    public class ManagementStorageWrapperTests
    {
        [Fact]
        public void ALayersInventoryIsReadFromItsVersionFolderOnTheVolumeHoldingItAndAnUnheldLayerHasNone()
        {
            var held = new ImageIdentifier(40, 4, new ImageVersion(2, 1));
            var unheld = new ImageIdentifier(50, 5, new ImageVersion(1, 0));
            var volume = new Volume { Id = 1 };
            var locator = new Mock<IBiLocator>();
            locator.Setup(x => x.GetBiLocation(held)).Returns(volume);
            var fileSystem = new Mock<IFileSystem>();
            string xml = "<?xml version=\"1.0\"?><MachineInventory><Sid>S-1-5-21-7</Sid></MachineInventory>";
            fileSystem.Setup(x => x.OpenFile(It.Is<FileProperties>(p => p.path == @"BI\4\2.1\.objects\machineInventory.xml"),
                                             It.IsAny<System.IO.FileMode>(), It.IsAny<System.IO.FileAccess>(), It.IsAny<System.IO.FileShare>(), It.IsAny<FileStreamFlags>()))
                      .Returns(() => new MemoryFileStream(Encoding.UTF8.GetBytes(xml)));
            var mounter = new Mock<IVolumeMounter>();
            mounter.Setup(x => x.MountDedupFileSystem(volume)).Returns(fileSystem.Object);
            var environment = new Mock<IServerCommonEnvironment>();
            environment.Setup(x => x.GetBiLocator()).Returns(locator.Object);
            environment.Setup(x => x.VolumeMounter).Returns(mounter.Object);
            var wrapper = new FileSystemStorageWrapper(environment.Object);

            Assert.Equal("S-1-5-21-7", wrapper.GetBiInventory(held).Sid);
            Assert.Null(wrapper.GetBiInventory(unheld));
        }

        [Fact]
        public void TheExplorerCacheKeysAnImageByItsManifestsIdentifierAndReadsTheManifestWhole()
        {
            var manifest = new Manifest();
            manifest.AddVolume("C:");
            manifest.CalculateManifestStatistics();
            var written = new System.IO.MemoryStream();
            new BinaryManifestWriter().Write(manifest, written);
            byte[] bytes = written.ToArray();
            var image = new Mock<IFileOpener>();
            image.Setup(x => x.OpenFileRead(It.Is<FileProperties>(p => p.path == "manifest"))).Returns(() => new MemoryFileStream(bytes));
            var utils = new ManifestCachingUtils();

            Assert.Equal(manifest.UniqueIdentifier, utils.GetManifestSignature(image.Object));
            Assert.Equal(bytes, utils.ReadManifestRaw(image.Object));
            Assert.Equal(bytes.Length, utils.GetManifestSize(image.Object));
            Assert.Throws<System.IO.FileNotFoundException>(() => utils.ReadManifestRaw(new Mock<IFileOpener>().Object));
        }
    }
}
