using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Principal;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Xunit;
using ManifestTree = Ralsalia.Common.Manifest.Manifest;

namespace Ralsalia.Common.Tests
{
    public class ManifestTests
    {
        internal static Signature Sig(int n)
        {
            return new Signature(0x0102030405060708L, n);
        }

        private static EfsInfo Efs(int user)
        {
            var efs = new EfsInfo();
            efs.Users.Add(new EfsInfo.EfsUserInfo(new SecurityIdentifier("S-1-5-21-100-200-300-" + user), new byte[] { 1, 2, (byte)user }, new string('u', 100) + user));
            return efs;
        }

        /// <summary>
        /// C:\boot.ini, C:\Windows\a.txt and b.txt (encrypted), C:\Windows\c.txt and an empty D:,
        /// with three base images and three EFS infos, so both header lists overflow.
        /// </summary>
        internal static ManifestTree Sample()
        {
            var manifest = new ManifestTree();
            VolumeEntry c = manifest.AddVolume("C");
            c.MetaSignature = Sig(1);
            DirectoryEntry windows = c.AddDirectoryEntry("Windows");
            windows.MetaSignature = Sig(2);
            windows.ShortName = "WINDOWS";
            windows.Attributes = FileAttributes.Directory;
            windows.CreateTime = new FILETIME { dwHighDateTime = 30000000, dwLowDateTime = 12345 };
            windows.EfsInfo = Efs(1);
            AddFile(windows, "a.txt", 3, 10, 5);
            FileEntry b = AddFile(windows, "b.txt", 4, 20, 6);
            b.Attributes = FileAttributes.Encrypted;
            b.EfsInfo = Efs(2);
            AddFile(windows, "c.txt", 5, 30, 0).EfsInfo = Efs(3);
            FileEntry boot = AddFile(c, "boot.ini", 6, 40, 7);
            boot.Operation = ManifestOperation.Update;
            boot.Content = ManifestContent.Data;
            boot.Priority = 3;
            boot.ModifyTime = new FILETIME { dwHighDateTime = 1, dwLowDateTime = -2 };
            manifest.AddVolume("D");
            manifest.SignManifest();
            return manifest;
        }

        internal static FileEntry AddFile(EntryContainer parent, string name, int signature, long size, int source)
        {
            FileEntry file = parent.AddFileEntry(name);
            file.DataSignature = Sig(signature);
            file.MetaSignature = Sig(signature + 100);
            file.Size = size;
            file.Source = source;
            return file;
        }

        internal static void AssertSameNodes(IEnumerable<ManifestNode> expected, IStreamingManifest actual)
        {
            List<ManifestNode> expectedNodes = expected.ToList();
            int count = 0;
            foreach (ManifestNode node in actual)
            {
                Assert.Equal(expectedNodes[count].Path, node.Path);
                Assert.True(expectedNodes[count].Equals(node), node.Path);
                count++;
            }
            Assert.Equal(expectedNodes.Count, count);
        }

        private static void AssertSameHeader(IStreamingManifest expected, IStreamingManifest actual)
        {
            Assert.Equal(expected.UniqueIdentifier, actual.UniqueIdentifier);
            Assert.Equal(expected.TotalFileCount, actual.TotalFileCount);
            Assert.Equal(expected.TotalDataCount, actual.TotalDataCount);
            Assert.Equal(expected.TotalFileSize, actual.TotalFileSize);
            Assert.Equal(expected.TotalEncryptedFileSize, actual.TotalEncryptedFileSize);
            Assert.Equal(expected.TotalEncryptedFileCount, actual.TotalEncryptedFileCount);
            Assert.Equal(expected.BaseImageIds, actual.BaseImageIds);
        }

        internal static void Write(TempFiles files, string name, IManifest manifest)
        {
            using (var stream = new FileStream(files.FullPath(name), FileMode.Create))
            {
                new BinaryManifestWriter().Write(manifest, stream);
            }
        }

        [Fact]
        public void WrittenManifestStreamsBackWithItsHeaderAndNodes()
        {
            ManifestTree manifest = Sample();
            using (var files = new TempFiles())
            {
                Write(files, "m", manifest);

                IStreamingManifest read = BinaryStreamingManifest.GetBinaryStreamingManifest(files, "m");

                Assert.False(read.InMemory);
                AssertSameHeader(manifest, read);
                Assert.Equal(new[] { 7, 5, 6 }, read.BaseImageIds);
                AssertSameNodes(manifest, read);
            }
        }

        [Fact]
        public void WrittenManifestMarkedVersion6IsReadWholeByTheVersion6Reader()
        {
            ManifestTree manifest = Sample();
            using (var files = new TempFiles())
            {
                Write(files, "m", manifest);
                using (var stream = new FileStream(files.FullPath("m"), FileMode.Open))
                {
                    stream.Position = 2;
                    stream.WriteByte((byte)BinaryManifestVersion.Version6);
                }

                IStreamingManifest read = BinaryStreamingManifest.GetBinaryStreamingManifest(files, "m");

                Assert.True(read.InMemory);
                AssertSameHeader(manifest, read);
                AssertSameNodes(manifest, read);
            }
        }

        [Fact]
        public void StreamingWriterAddsMissingParentsAndSignsLikeTheInMemoryWriter()
        {
            ManifestTree manifest = Sample();
            var inMemory = new StreamingWriteManifest();
            using (var files = new TempFiles())
            {
                var streamed = new BinaryStreamingWriteManifest(files, "s");
                foreach (ManifestNode file in manifest.Where(n => n.Type == EntryType.File))
                {
                    streamed.InsertNode(file, file.Operation);
                    inMemory.InsertNode(file, file.Operation);
                }
                streamed.FinalizeManifest();
                inMemory.FinalizeManifest();

                IStreamingManifest read = BinaryStreamingManifest.GetBinaryStreamingManifest(files, "s");

                Assert.Equal(ManifestOperation.Nop, inMemory.Result.GetNode(@"C:\Windows").Operation);
                Assert.Equal(inMemory.UniqueId, streamed.UniqueId);
                AssertSameHeader(inMemory.Result, read);
                AssertSameNodes(inMemory.Result, read);
            }
        }

        [Fact]
        public void StreamingWriterRejectsSiblingsOutOfOrder()
        {
            ManifestTree manifest = Sample();
            using (var files = new TempFiles())
            using (var streamed = new BinaryStreamingWriteManifest(files, "s"))
            {
                streamed.InsertNode(manifest.GetNode(@"C:\Windows\b.txt"), ManifestOperation.Add);

                Assert.Throws<System.ArgumentException>(() => streamed.InsertNode(manifest.GetNode(@"C:\Windows\A.txt"), ManifestOperation.Add));
            }
        }

        [Fact]
        public void ManifestWhoseLengthDiffersFromItsHeaderIsRejected()
        {
            using (var files = new TempFiles())
            {
                Write(files, "m", Sample());
                using (var stream = new FileStream(files.FullPath("m"), FileMode.Append))
                {
                    stream.WriteByte(0);
                }

                Assert.Throws<InvalidDataException>(() => BinaryStreamingManifest.GetBinaryStreamingManifest(files, "m"));
            }
        }

        [Fact]
        public void SigningCountsTheDataOfFilesThatAreNotDeleted()
        {
            ManifestTree manifest = Sample();
            manifest.GetNode(@"C:\Windows\a.txt").Operation = ManifestOperation.Delete;
            manifest.GetNode(@"C:\Windows\c.txt").Content = ManifestContent.Meta;
            Signature before = manifest.UniqueIdentifier;

            manifest.SignManifest();

            Assert.NotEqual(before, manifest.UniqueIdentifier);
            Assert.Equal(3u, manifest.TotalFileCount);
            Assert.Equal(2u, manifest.TotalDataCount);
            Assert.Equal(60ul, manifest.TotalFileSize);
            Assert.Equal(1u, manifest.TotalEncryptedFileCount);
            Assert.Equal(20ul, manifest.TotalEncryptedFileSize);
        }

        [Fact]
        public void EfsInfoJustOverTheHeaderSpaceIsReadBack()
        {
            var manifest = new ManifestTree();
            FileEntry file = AddFile(manifest.AddVolume("C"), "secret.txt", 1, 10, 0);
            file.Attributes = FileAttributes.Encrypted;
            // 2 + (2 + 28) + (2 + 215) + (2 + 200) = 451 bytes, one more than the header holds.
            var efs = new EfsInfo();
            efs.Users.Add(new EfsInfo.EfsUserInfo(new SecurityIdentifier("S-1-5-21-100-200-300-1"), new byte[215], new string('u', 100)));
            file.EfsInfo = efs;
            manifest.SignManifest();
            using (var files = new TempFiles())
            {
                Write(files, "m", manifest);

                AssertSameNodes(manifest, BinaryStreamingManifest.GetBinaryStreamingManifest(files, "m"));
            }
        }
    }
}
