using Moq;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Server.Common.Management.Server.Server;
using Xunit;

namespace Ralsalia.Server.Common.Tests
{
    public class ManagementStorageWrapperTests
    {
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
