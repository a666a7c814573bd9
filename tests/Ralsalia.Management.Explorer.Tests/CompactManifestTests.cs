using System.IO;
using System.Linq;
using System.ServiceModel;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Management.Common;
using Ralsalia.Management.Explorer.CvdExplorer;
using Xunit;
using ManifestTree = Ralsalia.Common.Manifest.Manifest;

namespace Ralsalia.Management.Explorer.Tests
{
    public class CompactManifestTests
    {
        private static readonly Pvd Cvd = new Pvd { PvdId = new PvdId(7) };

        /// <summary>
        /// C:\Users\a.txt (10 bytes), C:\Users\Docs\b.txt, C:\boot.ini, as a desktop uploads it.
        /// </summary>
        private static CompactExplorerManifestAccessor Accessor()
        {
            var manifest = new ManifestTree();
            VolumeEntry c = manifest.AddVolume("C");
            DirectoryEntry users = c.AddDirectoryEntry("Users");
            FileEntry a = users.AddFileEntry("a.txt");
            a.Size = 10;
            a.DataSignature = new Signature(1, 2);
            users.AddDirectoryEntry("Docs").AddFileEntry("b.txt");
            c.AddFileEntry("boot.ini");
            manifest.SignManifest();
            var stream = new MemoryStream();
            new BinaryManifestWriter().Write(manifest, stream);
            return new CompactExplorerManifestAccessor(stream.ToArray());
        }

        [Fact]
        public void ListsAFolderAndReadsAFile()
        {
            var accessor = Accessor();

            var contents = accessor.GetDirectoryContents(Cvd, null, "C\\Users").Contents;
            Assert.Equal(new[] { "a.txt", "Docs" }, contents.Select(e => e.Name).OrderBy(n => n).ToArray());
            Assert.IsType<ManagementDirectoryInfo>(contents.Single(e => e.Name == "Docs"));

            ManagementFileInfo file = accessor.GetFileInfo(Cvd, null, "c\\users\\A.TXT");
            Assert.Equal(10, file.Size);
            Assert.Equal(new Signature(1, 2), file.DataSignature);
            Assert.Equal(EntryType.Directory, accessor.GetEntryType(Cvd, null, "C\\Users\\Docs"));
            Assert.Equal(new[] { "C" }, accessor.GetDirectoryContents(Cvd, null, "").Contents.Select(e => e.Name).ToArray());
        }

        [Fact]
        public void AnUnknownPathOrAFileListedAsAFolderIsNotFound()
        {
            var accessor = Accessor();

            Assert.Throws<FaultException<ManagementServerFaultCode>>(() => accessor.GetFileInfo(Cvd, null, "C\\Users\\none.txt"));
            var fault = Assert.Throws<FaultException<ManagementServerFaultCode>>(() => accessor.GetDirectoryContents(Cvd, null, "C\\boot.ini"));
            Assert.Equal(7, fault.Detail.CvdId);
        }
    }
}
