using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Ralsalia.Agent.Tests;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Server.Common.BackRunner;
using Ralsalia.Server.Common.BackRunner.Scanners;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Xunit;

namespace Ralsalia.Server.Common.Tests
{
    /// <summary>
    /// A CVD's layers through its machine file system, on a folder of the local disk.
    /// </summary>
    public class LayeredFileSystemTests : IDisposable
    {
        /// <summary>
        /// The disk file system under a folder of its own, listing folder contents as flattening reads them.
        /// </summary>
        private class ListingFileSystem : MountedFileSystem
        {
            public ListingFileSystem(IFileSystem fileSystem)
                : base(fileSystem, "volume")
            {
            }

            public override IEnumerable<FileEntryInfo> EnumerateDirectoryContents(string dirPath)
            {
                return ListDirectories(dirPath).Select(d => FileEntryInfo.DirInfo(d, DateTime.UtcNow, DateTime.UtcNow, DateTime.UtcNow))
                    .Concat(ListFiles(dirPath).Select(f => FileEntryInfo.FileInfo(f, 0, DateTime.UtcNow, DateTime.UtcNow, DateTime.UtcNow)));
            }
        }

        private readonly DiskFileSystem disk = new DiskFileSystem();
        private readonly IFlatteningFileSystem cvd;

        public LayeredFileSystemTests()
        {
            cvd = CvdAccessor.CreateMachineFileSystem(null, new PvdId(7), new ListingFileSystem(disk), null);
        }

        public void Dispose()
        {
            disk.Dispose();
        }

        private void Stage(string path, string text)
        {
            using (IFileStream stream = cvd.GetTempFileSystem().CreateFile(FileProperties.DiskOnly(path)))
            {
                byte[] data = Encoding.UTF8.GetBytes(text);
                stream.Write(data, 0, data.Length);
            }
        }

        private string Read(string path)
        {
            using (IFileStream stream = cvd.GetLayeredFileOpener().OpenFileRead(FileProperties.DiskOnly(path)))
            {
                if (stream == null)
                {
                    return null;
                }
                var data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);
                return Encoding.UTF8.GetString(data);
            }
        }

        [Fact]
        public void NewerLayersHideWhatTheyChangeOrDeleteAndFlatteningKeepsTheView()
        {
            Stage(@"C\a.txt", "a0");
            Stage(@"C\b.txt", "b0");
            cvd.CommitWithoutArchiving(new ImageVersion(1, 0));
            Stage(@"C\b.txt", "b1");
            using (IDeleteMarker marker = cvd.CreateDeleteMarker())
            {
                marker.MarkFileForDeletion(@"C\a.txt");
                marker.MarkFinalize();
            }
            cvd.CommitWithoutArchiving(new ImageVersion(1, 1));

            Assert.Equal("1", cvd.GetHead());
            Assert.Null(Read(@"C\a.txt"));
            Assert.Equal("b1", Read(@"C\b.txt"));
            Assert.False(cvd.IsFlattenCompleted());

            cvd.Flatten(new DummyQueueStatus(), null);

            Assert.True(cvd.IsFlattenCompleted());
            Assert.Equal("0", cvd.GetHead());
            Assert.Null(Read(@"C\a.txt"));
            Assert.Equal("b1", Read(@"C\b.txt"));
        }

        [Fact]
        public void ADeletionListCutShortStopsTheFlatteningOfItsLayer()
        {
            Stage(@"C\a.txt", "a0");
            cvd.CommitWithoutArchiving(new ImageVersion(1, 0));
            using (IDeleteMarker marker = cvd.CreateDeleteMarker())
            {
                marker.MarkFileForDeletion(@"C\a.txt");
            }
            cvd.CommitWithoutArchiving(new ImageVersion(1, 1));

            Assert.Throws<DelListCorruptedException>(() => cvd.Flatten(new DummyQueueStatus(), null));
            Assert.True(File.Exists(disk.Full(@"volume\CVDs\7\0\C\a.txt")));
        }

        [Fact]
        public void ALightIntegrityScanFindsAFileWhoseDataTheCvdLacks()
        {
            Stage(@"C\a.txt", "a0");
            cvd.CommitWithoutArchiving(new ImageVersion(1, 0));
            var delta = new Manifest();
            VolumeEntry volume = delta.AddVolume("C");
            volume.AddFileEntry("a.txt").Operation = ManifestOperation.Add;
            volume.AddFileEntry("gone.txt").Operation = ManifestOperation.Delete;
            var results = new List<bool>();
            Func<IIterativeScanner> scanner = () =>
            {
                var checker = new DataIntegrityScanner(delta, new DataExistenceChecker(cvd.GetCombinedFileOpener()), results.Add);
                return new IterativeScanner(checker, checker, new UnboundedTaskBound());
            };

            scanner().Scan(null, new DummyQueueStatus());
            volume.AddFileEntry("b.txt").Operation = ManifestOperation.Update;
            scanner().Scan(null, new DummyQueueStatus());

            Assert.Equal(new[] { true, false }, results);
        }
    }
}
