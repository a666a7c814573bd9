using System;
using System.Linq;
using Moq;
using Ralsalia.Agent.Tests;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner;
using Ralsalia.Server.Common.Integrity;
using Xunit;

namespace Ralsalia.Server.Common.Tests
{
    public class ImageIntegrityTests
    {
        [Fact]
        public void AFixKeepsTheEntryOfAFileItCouldNotOpenWhenItRewritesTheManifest()
        {
            using (var disk = new DiskFileSystem())
            {
                var manifest = new Manifest();
                EntryContainer drive = manifest.AddVolume("C");
                drive.AddFileEntry("gone.txt");
                drive.AddFileEntry("locked.txt");
                manifest.SignManifest();
                ManifestUtils.WriteManifest(manifest, disk, "manifest");
                var files = new Mock<ICombinedFileOpener>();
                files.Setup(f => f.ShouldVerifyData(It.IsAny<FileProperties>())).Returns((FileProperties p) => p.type != FileType.MetaData);
                files.Setup(f => f.OpenDataAccessStream(It.Is<FileProperties>(p => p.path.EndsWith("locked.txt")))).Throws(new UnauthorizedAccessException("in use"));

                new CvdIntegrityLogic(files.Object, disk, ManifestUtils.GetBinaryStreamingManifest(disk, "manifest"), new PvdId(1),
                    CvdIntegrityMode.FixForUpload, new Mock<ICvdIntegrityOutput>().Object, new QueueStatus()).Run();

                Assert.Equal(new[] { @"C:\locked.txt" }, ManifestUtils.GetBinaryStreamingManifest(disk, "manifest")
                    .Where(n => n.Type == EntryType.File).Select(n => n.Path));
            }
        }
    }
}
