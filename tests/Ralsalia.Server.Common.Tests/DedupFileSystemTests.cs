using System.IO;
using System.Text;
using Moq;
using Ralsalia.Agent.Tests;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Dedup;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.FileSystem.Statistics;
using Xunit;

namespace Ralsalia.Server.Common.Tests
{
    /// <summary>
    /// The volume's single-instance store on a folder of the local disk.
    /// </summary>
    public class DedupFileSystemTests : System.IDisposable
    {
        private readonly DiskFileSystem disk = new DiskFileSystem();
        private readonly DedupFileSystem store;

        public DedupFileSystemTests()
        {
            var environment = new Mock<IServerCommonEnvironment>();
            environment.Setup(e => e.OpenRetryCount).Returns(1);
            environment.Setup(e => e.LockRetryCount).Returns(1);
            environment.Setup(e => e.CommonFilesList).Returns(Mock.Of<ICommonFilesList>());
            var updater = new RefCountUpdater(disk, environment.Object, new NullGen2Cache(), new DummyDedupVolumeStat());
            store = new DedupFileSystem(new DedupFileSystemCreationContext(new Volume(), disk, environment.Object, updater, new NullGen2Cache(), new NullGen2Cache()));
        }

        public void Dispose()
        {
            disk.Dispose();
        }

        private void Write(string path, string text)
        {
            using (IFileStream stream = store.CreateFile(new FileProperties { path = path }))
            {
                byte[] data = Encoding.UTF8.GetBytes(text);
                stream.Write(data, 0, data.Length);
            }
        }

        private string Read(FileProperties properties)
        {
            using (IFileStream stream = store.OpenFileRead(properties))
            {
                var data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);
                return Encoding.UTF8.GetString(data);
            }
        }

        [Fact]
        public void EqualFilesShareOneEntryThatGoesWithItsLastFile()
        {
            Write(@"CVD\1\Machine\0\a.txt", "same data");
            Write(@"CVD\2\Machine\0\b.txt", "same data");

            DedupIndexFileInfo info = store.GetDedupIndexFileInfo(new FileProperties { path = @"CVD\2\Machine\0\b.txt" });
            Assert.Equal(9, info.Size);
            Assert.Equal("same data", Read(new FileProperties { path = @"CVD\1\Machine\0\a.txt" }));
            Assert.Equal(9, store.GetFileSize(new FileProperties { path = @"CVD\1\Machine\0\a.txt" }));
            using (IFileStream entry = disk.OpenFileRead(FileProperties.DiskOnly(DedupFileSystem.GetSisPath(info.DataSignature))))
            {
                Assert.Equal(2, DedupFileSystem.ReadHeader(entry).RefCount);
            }
            Assert.Equal(CreationResult.Copied, store.CreateCopy(info.DataSignature, @"CVD\3\Machine\0\c.txt", null, 0, new PvdId(3)));
            Assert.Equal("same data", Read(new FileProperties { path = null, signature = info.DataSignature }));

            store.DeleteFile(new FileProperties { path = @"CVD\1\Machine\0\a.txt" });
            store.DeleteDir(FileProperties.DiskOnly(@"CVD\2"), true);
            Assert.True(store.Exists(info.DataSignature));
            store.DeleteFile(new FileProperties { path = @"CVD\3\Machine\0\c.txt" });

            Assert.False(store.Exists(info.DataSignature));
            Assert.False(store.Exists(new FileProperties { path = @"CVD\2\Machine\0\b.txt" }));
            Assert.Equal(CreationResult.NotFound, store.CreateCopy(info.DataSignature, @"CVD\4\Machine\0\d.txt", null, 0, null));
        }
    }
}
