using System;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Net.DataTransfer.TransferStreams;
using Ralsalia.Net.FileSystem;
using Xunit;

namespace Ralsalia.Net.Tests
{
    public class StreamManagerTests
    {
        [Fact]
        public void ABlockDiffWhosePreviousVersionCannotBeHashedClosesThatVersionAndGivesBackItsMemory()
        {
            var oldVersion = new ClosingStream(new byte[8192 * 100]);
            var netEnvironment = new UnhashableNetEnvironment();
            var manager = new MultiFileStreamManager(new NoExistingFiles(), new PreviousVersionOpener(oldVersion),
                new SignatureStore(), new RoomyStagingArea(), null, status => { }, (info, bytes, isLast) => { },
                new EmptyAsyncFileConstructor(new NeedsEveryPart()), false, null, 0, false, netEnvironment);

            Assert.Throws<IOException>(() => manager.CreateStream(1,
                new TransferStreamInfo(StreamType.BlockDiff, @"C:\data\file.bin", 8192 * 100, new Signature("900150983CD24FB0D6963F7D28E17F72")), null));

            Assert.True(oldVersion.Closed);
            // The whole default limit of 2 GiB is free again.
            Assert.True(netEnvironment.MemoryCounter.RequestAlloc(2147483648L));
        }

        private sealed class ClosingStream : MemoryBasedStream, IFileStream, IDisposable
        {
            public ClosingStream(byte[] data) : base(data)
            {
            }

            public bool Closed { get; private set; }

            void IFileStream.Close()
            {
                Closed = true;
                Close();
            }

            void IDisposable.Dispose()
            {
                Closed = true;
                Dispose();
            }
        }

        private sealed class UnhashableNetEnvironment : DefaultNetEnvironment, IChunkHashEnumeratorCache
        {
            private readonly MemoryCounter memoryCounter = new MemoryCounter();

            public override IMemoryCounter MemoryCounter
            {
                get { return memoryCounter; }
            }

            public override IChunkHashEnumeratorCache ChunkHashEnumeratorCache
            {
                get { return this; }
            }

            public IEnumerable<ChunkInfo> EnumerateChunkHashes(IFileOpener fileOpener, string path, Signature signature)
            {
                throw new IOException("The hash cache of " + path + " cannot be read");
            }

            public IEnumerable<ChunkInfo> EnumerateChunkHashes(IFileStream stream)
            {
                throw new NotSupportedException();
            }
        }

        private sealed class PreviousVersionOpener : ICombinedFileOpener
        {
            private readonly IFileStream previousVersion;

            public PreviousVersionOpener(IFileStream previousVersion)
            {
                this.previousVersion = previousVersion;
            }

            public IDedupIndex DedupIndex { get { return null; } }
            public IFileOpener FileOpener { get { return null; } }
            public IFileStream OpenDataAccessStream(FileProperties properties) { return previousVersion; }
            public MetaData GetMetaData(FileProperties properties) { throw new NotSupportedException(); }
            public bool ShouldVerifyData(FileProperties properties) { throw new NotSupportedException(); }
        }

        private sealed class NoExistingFiles : IFileCreator
        {
            public FileSystemId Id { get { return FileSystemId.Undefined; } }
            public IFileStream OpenExistingFile(FileProperties properties, FileAccess access) { return null; }
            public IFileStream CreateFile(FileProperties properties) { throw new NotSupportedException(); }
            public IFileStream CreateFile(FileProperties properties, FileStreamFlags flags) { throw new NotSupportedException(); }
            public void CreateDirectory(FileProperties properties) { throw new NotSupportedException(); }
            public void CopyFile(FileProperties properties, string dstPath) { throw new NotSupportedException(); }
            public void CopyMetaData(FileProperties srcProperties, string dstPath) { throw new NotSupportedException(); }
            public void SetMetadata(FileProperties properties, MetaData metaData) { throw new NotSupportedException(); }
        }

        private sealed class SignatureStore : IFileSignatureStore
        {
            public Signature GetSignature(string path) { return new Signature("0CC175B9C0F1B6A831C399E269772661"); }
        }

        private sealed class RoomyStagingArea : IStagingArea
        {
            public bool HaveEnoughDiskspace(char driveLetter, long requiredSize) { return true; }
            public CreationResult PreserveData(string path, Signature dataSignature) { throw new NotSupportedException(); }
            public CreationResult PreserveData(FileProperties properties) { throw new NotSupportedException(); }
            public void PreserveDirMeta(string path, Signature metaSignature) { throw new NotSupportedException(); }
            public void PreserveFileMeta(string path, Signature metaSignature) { throw new NotSupportedException(); }
            public bool NeedsPreserveFileMeta(string path) { throw new NotSupportedException(); }
            public MetaData GetMetaData(string path, Signature metaSignature) { throw new NotSupportedException(); }
            public long GetFileSize(string path) { throw new NotSupportedException(); }
            public bool NeedsFileData(string path, Signature dataSignature, long size) { throw new NotSupportedException(); }
            public bool NeedsFileMetadata(string path, Signature metaSignature) { throw new NotSupportedException(); }
            public bool NeedsDirMetadata(string path, Signature metaSignature) { throw new NotSupportedException(); }
            public bool NeedsOfflineFile(string path, long size) { throw new NotSupportedException(); }
            public void CreateOfflineFile(string path, long fileSize) { throw new NotSupportedException(); }
            public void PrintIoStatistics() { throw new NotSupportedException(); }
        }

        private sealed class NeedsEveryPart : IFileConstructor
        {
            public bool IsDataNeeded(FileProperties properties) { return true; }
            public bool IsMetaNeeded(FileProperties properties) { return true; }
            public void MarkDataNotNeeded(FileProperties properties) { throw new NotSupportedException(); }
            public void MarkMetaNotNeeded(FileProperties properties) { throw new NotSupportedException(); }
            public void SkipData(FileProperties properties, int ioErrorCode) { throw new NotSupportedException(); }
            public bool IsVirtualFile(FileProperties properties) { throw new NotSupportedException(); }
            public void HandleDataPartArrived(FileProperties properties) { throw new NotSupportedException(); }
            public void HandleMetaPartArrived(FileProperties properties, bool isDir, MetaData metaData) { throw new NotSupportedException(); }
            public void HandleDataPartArrivedAndSkip(FileProperties properties, int ioErrorCode) { throw new NotSupportedException(); }
            public MetaData MarkMetaPartArrivedBeforeDataSet(FileProperties properties) { throw new NotSupportedException(); }
            public void MarkDataPartValidated(FileProperties properties) { throw new NotSupportedException(); }
            public void MarkMetaPartValidated(FileProperties properties) { throw new NotSupportedException(); }
            public bool IsDataValidated(FileProperties properties) { throw new NotSupportedException(); }
            public bool IsMetaValidated(FileProperties properties) { throw new NotSupportedException(); }
            public bool HasArrived(FileProperties properties) { throw new NotSupportedException(); }
            public bool Stop(ServerError status) { throw new NotSupportedException(); }
            public IList<string> PopDuplicationList(Signature sourceSignature, SignatureMismatchType signatureMismatchType) { throw new NotSupportedException(); }
            public Dictionary<string, UploadPartiallySucceededInfo> PopSkippedList() { throw new NotSupportedException(); }
        }
    }
}
