using Ralsalia.Agent.Tests;
using System.Collections.Generic;
using System.Text;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Drivers;
using Ralsalia.Server.Server.Download.Drivers;
using Xunit;

namespace Ralsalia.Server.Server.Tests
{
    public class DriverProfileTests
    {
        [Fact]
        public void AProfileMountsEachDriverAndTheUsmtBelowTheImageRootAndItsFilesOpenFromTheServiceFiles()
        {
            using (var disk = new DiskFileSystem())
            {
                var driverId = new Signature(7, 8);
                string driverFolder = @"ServiceFiles\Drv\" + driverId.ToNormalizedString() + @"\";
                WriteImage(disk, driverFolder, StaticUtils.GetDriverManifestPath(driverId), @"Drivers\net.inf", "driver");
                WriteImage(disk, @"ServiceFiles\usmt1\", "manifest", "scanstate.exe", "usmt");
                var serviceFiles = new MountedFileSystem(disk, @"ServiceFiles\");

                IManifest profile = new ProfileManifestMerger().Merge(new DriverManifestMerger(), serviceFiles,
                    new List<Signature> { driverId }, "usmt1", "M");

                string driverFile = @"M\Drv\" + driverId.ToNormalizedString() + @"\Drivers\net.inf";
                string usmtFile = @"M\USMT\scanstate.exe";
                Assert.NotNull(profile.GetNode(driverFile));
                Assert.NotNull(profile.GetNode(usmtFile));

                var opener = new DriverAndUsmtFileOpener(new MountedFileOpener(serviceFiles, @"\"), "M", "usmt1");
                Assert.Equal("driver", Read(opener, driverFile));
                Assert.Equal("usmt", Read(opener, usmtFile));
            }
        }

        private static void WriteImage(IFileSystem disk, string folder, string manifestName, string file, string content)
        {
            var manifest = new Manifest();
            VolumeEntry volume = manifest.AddVolume("C");
            EntryContainer parent = volume;
            string[] parts = file.Split('\\');
            for (int i = 0; i < parts.Length - 1; i++)
            {
                parent = parent.AddDirectoryEntry(parts[i]);
            }
            FileEntry entry = parent.AddFileEntry(parts[parts.Length - 1]);
            entry.DataSignature = new Signature(1, content.Length);
            entry.Size = content.Length;
            manifest.SignManifest();
            ManifestUtils.WriteManifest(manifest, disk, folder + manifestName);

            using (IFileStream stream = disk.CreateFile(FileProperties.DiskOnly(folder + file)))
            {
                stream.Write(Encoding.ASCII.GetBytes(content));
            }
        }

        private static string Read(IFileOpener opener, string path)
        {
            using (IFileStream stream = opener.OpenFileRead(new FileProperties { path = path, type = FileType.PlainData }))
            {
                return stream.ReadAsciiFromFile();
            }
        }
    }
}
