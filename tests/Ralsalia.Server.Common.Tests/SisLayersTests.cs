using System;
using System.Collections.Generic;
using System.Linq;
using Moq;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.Dedup;
using Ralsalia.Server.Common.Dedup;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.FileSystem.OperationsWrapper;
using Xunit;

namespace Ralsalia.Server.Common.Tests
{
    /// <summary>
    /// What the upload and the volume mount put over the single-instance store.
    /// </summary>
    public class SisLayersTests
    {
        [Fact]
        public void AnUploadResumedWithAChangedManifestSkipsOnlyDataTheOldManifestGaveTheSameSignature()
        {
            var old = new Manifest();
            VolumeEntry volume = old.AddVolume("C");
            FileEntry same = volume.AddFileEntry("same.txt");
            same.DataSignature = new Signature(1, 1);
            FileEntry changed = volume.AddFileEntry("changed.txt");
            changed.DataSignature = new Signature(2, 2);
            var state = Mock.Of<IResumeState>(s => s.GetState(It.IsAny<string>()) == (ResumeStateInfo.HasData | ResumeStateInfo.DataValidated));
            var underlying = Mock.Of<IStagingArea>(a => a.NeedsFileData(It.IsAny<string>(), It.IsAny<Signature>(), It.IsAny<long>()) == true);

            var staging = new OpportunisticStagingArea(underlying, state, old, false);

            Assert.False(staging.NeedsFileData(same.Path, new Signature(1, 1), 5));
            Assert.True(staging.NeedsFileData(changed.Path, new Signature(3, 3), 5));
            Assert.True(new ResumedServerStagingArea(underlying, Mock.Of<IResumeState>(s => s.GetState(It.IsAny<string>()) == ResumeStateInfo.HasData), true)
                .NeedsFileData(same.Path, new Signature(1, 1), 5));
        }

        [Fact]
        public void TheSis2StoreIsAskedOnceForAnEntryItHolds()
        {
            var held = FileProperties.MetaData(new Signature(1, 1));
            var store = new Mock<IBatchFileSystem>();
            store.Setup(s => s.BatchExists(It.IsAny<IList<FileProperties>>()))
                .Returns((IList<FileProperties> asked) => asked.Where(p => p.signature == held.signature).ToList());
            var cache = new ManifestBasedCachingFileSystem(store.Object, null);

            Assert.Single(cache.BatchExists(held.ToList()));
            Assert.Single(cache.BatchExists(new List<FileProperties> { held, FileProperties.MetaData(new Signature(2, 2)) }));

            store.Verify(s => s.BatchExists(It.Is<IList<FileProperties>>(l => l.Contains(held))), Times.Once());
        }

        [Fact]
        public void UnreachableStorageIsReportedForItsVolumeAndStillFailsTheOperation()
        {
            var handler = new Mock<IFileSystemErrorHandler>();
            var volume = new Volume { Id = 3 };
            var wrapper = new FileSystemErrorWrapper(handler.Object, volume);

            Assert.Throws<RemoteStorageTemporarilyNotAvailableException>(() => wrapper.Wrap(() => { throw new RemoteStorageTemporarilyNotAvailableException("down"); }));
            handler.Verify(h => h.OnRemoteStorageNotAvailable(volume));
            handler.Verify(h => h.ResetState(volume), Times.Never());
        }
    }
}
