using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Moq;
using Ralsalia.Agent.Tests;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Server.Common.BackRunner;
using Ralsalia.Server.Common.BackRunner.Scanners;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common.FileSystem;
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
        /// The disk file system under a folder of its own, listing folder contents as flattening reads them
        /// and, as the volume's native file system does, taking a recursive delete of a missing folder as done.
        /// </summary>
        private class ListingFileSystem : MountedFileSystem
        {
            public ListingFileSystem(IFileSystem fileSystem)
                : base(fileSystem, "volume")
            {
            }

            public override void DeleteDir(FileProperties properties, bool recursive)
            {
                if (!recursive || IsDir(properties.path))
                {
                    base.DeleteDir(properties, recursive);
                }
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

        /// <summary>
        /// The archive settings' defaults, but with two hourly archives kept.
        /// </summary>
        private static IConfigEnvironment KeepingTwoHourlyArchives()
        {
            var config = new Mock<IConfigEnvironment>();
            config.Setup(c => c.GetConfigBool(It.IsAny<string>(), It.IsAny<bool>())).Returns((string key, bool value) => value);
            config.Setup(c => c.GetConfigNumericLong(It.IsAny<string>(), It.IsAny<long>())).Returns((string key, long value) => value);
            config.Setup(c => c.GetConfigNumericUint(It.IsAny<string>(), It.IsAny<uint>())).Returns((string key, uint value) => value);
            config.Setup(c => c.GetConfigNumericUint(ConfigParameter.ArchiveMaxSnapshotsLayer1, It.IsAny<uint>())).Returns(2u);
            return config.Object;
        }

        private string Read(string path)
        {
            return Read(cvd.GetLayeredFileOpener(), path);
        }

        private static string Read(IFileOpener opener, string path)
        {
            using (IFileStream stream = opener.OpenFileRead(FileProperties.DiskOnly(path)))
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
            Assert.True(File.Exists(disk.Full(@"volume\CVD\7\Machine\0\C\a.txt")));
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

        [Fact]
        public void AnArchiveShowsTheCvdAsItWasWhenItWasMarked()
        {
            Stage(@"C\a.txt", "a0");
            cvd.CommitWithoutArchiving(new ImageVersion(1, 0));
            Assert.True(cvd.MarkAsArchive(new ArchiveInfo(new ImageVersion(1, 0), DateTime.UtcNow), KeepingTwoHourlyArchives()));
            Stage(@"C\a.txt", "a1");
            Stage(@"C\b.txt", "b1");
            cvd.CommitWithoutArchiving(new ImageVersion(1, 1));

            IFileOpener archived = cvd.GetArchiveOpener(cvd.GetArchivedVersions().Single());

            Assert.Equal("a0", Read(archived, @"C\a.txt"));
            Assert.Null(Read(archived, @"C\b.txt"));
            Assert.Equal("a1", Read(@"C\a.txt"));
        }

        [Fact]
        public void ADeletionFlattenedAboveAnArchiveStillHidesTheArchivedFile()
        {
            Stage(@"C\a.txt", "a0");
            cvd.CommitWithoutArchiving(new ImageVersion(1, 0));
            cvd.MarkAsArchive(new ArchiveInfo(new ImageVersion(1, 0), DateTime.UtcNow), KeepingTwoHourlyArchives());
            Stage(@"C\b.txt", "b1");
            cvd.CommitWithoutArchiving(new ImageVersion(1, 1));
            using (IDeleteMarker marker = cvd.CreateDeleteMarker())
            {
                marker.MarkFileForDeletion(@"C\a.txt");
                marker.MarkFinalize();
            }
            cvd.CommitWithoutArchiving(new ImageVersion(1, 2));

            cvd.Flatten(new DummyQueueStatus(), null);

            Assert.True(cvd.IsFlattenCompleted());
            Assert.Null(Read(@"C\a.txt"));
            Assert.Equal("b1", Read(@"C\b.txt"));
            Assert.Equal("a0", Read(cvd.GetArchiveOpener(cvd.GetArchivedVersions().Single()), @"C\a.txt"));
        }

        [Fact]
        public void AnUploadNeedsAFileOnlyWhenTheCvdDoesNotHoldItsDataAndTakesKnownDataFromTheIndex()
        {
            var held = new Signature(1, 1);
            var index = new Mock<IDedupIndex>();
            index.Setup(i => i.GetDedupIndexFileInfo(It.Is<FileProperties>(p => p.path == @"CVD\7\Machine\0\C\a.txt"))).Returns(new DedupIndexFileInfo(held, 2));
            index.Setup(i => i.CreateCopy(It.IsAny<Signature>(), It.IsAny<string>(), null, 0, null)).Returns(CreationResult.Copied);
            IFlatteningFileSystem indexed = CvdAccessor.CreateMachineFileSystem(null, new PvdId(7), new ListingFileSystem(disk), index.Object);
            using (IFileStream stream = indexed.GetTempFileSystem().CreateFile(FileProperties.DiskOnly(@"C\a.txt")))
            {
            }
            indexed.CommitWithoutArchiving(new ImageVersion(1, 0));
            IStagingArea staging = indexed.GetStagingArea();

            Assert.False(staging.NeedsFileData(@"C:\a.txt", held, 2));
            Assert.True(staging.NeedsFileData(@"C:\a.txt", new Signature(2, 2), 2));
            Assert.True(staging.NeedsFileData(@"C:\b.txt", held, 2));
            Assert.Equal(CreationResult.Copied, staging.PreserveData(@"C:\b.txt", held));
            index.Verify(i => i.CreateCopy(held, @"CVD\7\Machine\tmp\C\b.txt", null, 0, null));
        }
    }
}
