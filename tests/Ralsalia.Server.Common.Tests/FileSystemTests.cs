using System;
using System.IO;
using Moq;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common.Dedup;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.FileSystem.Statistics;
using Ralsalia.Server.Common.Volumes;
using Xunit;

namespace Ralsalia.Server.Common.Tests
{
    /// <summary>
    /// A file stream over memory.
    /// </summary>
    public class MemoryFileStream : IFileStream
    {
        public readonly MemoryStream Data;

        public MemoryFileStream(byte[] content)
        {
            Data = new MemoryStream();
            Data.Write(content, 0, content.Length);
            Data.Position = 0;
        }

        public void BeginRead(byte[] buffer, int offset, int count, FileIoEventHandler onReadComplete, object cookie) { throw new NotSupportedException(); }
        public void BeginWrite(byte[] buffer, int offset, int count, FileIoEventHandler onWriteComplete, object cookie) { throw new NotSupportedException(); }
        public void Write(byte[] buffer, int offset, int count) { Data.Write(buffer, offset, count); }
        public int Read(byte[] buffer, int offset, int count) { return Data.Read(buffer, offset, count); }
        public void Seek(long offset) { Data.Position = offset; }
        public void Lock(long offset, long len) { }
        public void Unlock(long offset, long len) { }
        public void Flush() { }
        public void Close() { }
        public void Close(Action<IoStatus> onCloseStreamComplete) { }
        public void Dispose() { }
        public string Path { get { return "entry"; } }
        public long Length { get { return Data.Length; } }
        public long Position { get { return Data.Position; } }
        public void SetMetadata(MetaData metaData) { }
        public void SetLength(long length) { Data.SetLength(length); }
        public void SetHints(FileStreamFlags flags) { }
        public FileStreamFlags GetHints() { return FileStreamFlags.None; }
        public Signature Signature { get { return default(Signature); } }
        public void SetSignature(Signature sig) { }
    }

    public class FileSystemTests
    {
        private class RefCountUpdater : RefCountUpdaterBase
        {
            public RefCountUpdater(IFileSystem fileSystem, IServerCommonEnvironment environment)
                : base(fileSystem, environment, Mock.Of<IPersistentSisEntriesCache>(c => c.GetCachedResult(It.IsAny<Signature>()) == SisCheckResult.NotFound),
                       Mock.Of<IDedupVolumeStat>(), new Volume { Id = 1, Name = "v", Path = "v" })
            {
            }

            public void Reference(Signature signature, byte context)
            {
                IncrementRefCount(signature, 1, new SisHeader.ContextHint(context), true);
            }
        }

        [Fact]
        public void AnEntryReferencedFromFourDifferentCvdsIsNoLongerCounted()
        {
            var signature = new Signature(1, 2);
            var entry = new MemoryFileStream(new SisHeader(1, 0, 1, new SisHeader.CvdHintsType(0), signature, 10).ToByteArray());
            var fileSystem = new Mock<IFileSystem>();
            fileSystem.Setup(f => f.OpenFile(It.Is<FileProperties>(p => p.path == DedupFileSystem.GetSisPath(signature)), FileMode.Open, FileAccess.ReadWrite, It.IsAny<FileShare>(), FileStreamFlags.None))
                .Returns(() => { entry.Seek(0); return entry; });
            var environment = new Mock<IServerCommonEnvironment>();
            environment.Setup(e => e.OpenRetryCount).Returns(1);
            environment.Setup(e => e.LockRetryCount).Returns(1);
            environment.Setup(e => e.CommonFilesList).Returns(Mock.Of<ICommonFilesList>());
            var updater = new RefCountUpdater(fileSystem.Object, environment.Object);

            updater.Reference(signature, 1);
            updater.Reference(signature, 1);
            updater.Reference(signature, 2);
            updater.Reference(signature, 3);
            Assert.Equal(5, SisHeader.FromByteArray(entry.Data.ToArray()).RefCount);

            updater.Reference(signature, 4);
            SisHeader header = SisHeader.FromByteArray(entry.Data.ToArray());
            Assert.True(header.IsGen2);
            Assert.Equal(signature, header.DataSig);
            Assert.Equal(10, header.DataLen);
        }
    }
}
