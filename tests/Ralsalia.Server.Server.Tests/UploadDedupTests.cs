using Ralsalia.Agent.Tests;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Moq;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Time;
using Ralsalia.Net;
using Ralsalia.Net.Dedup;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Ralsalia.Server.Dedup;
using Ralsalia.Server.Server.Upload;
using Xunit;

namespace Ralsalia.Server.Server.Tests
{
    public class UploadDedupTests
    {
        [Fact]
        public void AnUploadedManifestAsksOnlyForWhatTheServerLacksAndRecordsItsDeletionsAndVolumes()
        {
            var manifest = new Manifest();
            VolumeEntry c = manifest.AddVolume("C");
            c.Content = ManifestContent.Meta;
            FileEntry known = File(c, "known.dll", 2, 40);
            FileEntry fresh = File(c, "new.txt", 1, 10);
            File(c, "old.txt", 3, 5).Operation = ManifestOperation.Delete;
            manifest.AddVolume("D").Operation = ManifestOperation.Delete;
            manifest.SignManifest();

            var staging = new Mock<IStagingArea>();
            staging.Setup(s => s.NeedsFileData(It.IsAny<string>(), It.IsAny<Signature>(), It.IsAny<long>())).Returns(true);
            staging.Setup(s => s.NeedsFileMetadata(It.IsAny<string>(), It.IsAny<Signature>())).Returns(true);
            staging.Setup(s => s.HaveEnoughDiskspace(It.IsAny<char>(), It.IsAny<long>())).Returns(true);
            var sis = new Mock<IDedupIndex>();
            sis.Setup(d => d.CreateCopy(known.DataSignature, It.IsAny<string>(), It.IsAny<MetaData>(), It.IsAny<long>(), It.IsAny<PvdId>()))
               .Returns(CreationResult.Copied);
            var deleteMarker = new Mock<IDeleteMarker>();
            var progress = new Mock<IProgressCounters>();
            var volumes = new VolumeContainer();
            volumes.PopulateVolumes(@"C:\;D:\");

            var processing = new ServerManifestProcessing(Mock.Of<INetEnvironment>(), sis.Object, staging.Object,
                new MemoryBasedInternalDedupDictionary(), Mock.Of<IFileConstructor>(), deleteMarker.Object,
                Mock.Of<IMetaDataCache>(), Mock.Of<IStoppableQueueStatus>(), progress.Object, volumes, true,
                new List<string>(), new PvdId(5));
            var result = new StreamingWriteManifest();

            Assert.True(processing.GetProcessedManifest(result, manifest).IsSuccess);

            Assert.True(ManifestUtils.IsContentData(result.Result.GetNode(fresh.Path).Content));
            Assert.False(ManifestUtils.IsContentData(result.Result.GetNode(known.Path).Content));
            Assert.Null(result.Result.GetNode(@"C:\old.txt"));
            deleteMarker.Verify(m => m.MarkFileForDeletion(@"C:\old.txt"));
            deleteMarker.Verify(m => m.MarkFinalize());
            progress.Verify(p => p.UpdateContainerCounter(40, It.IsAny<DateTime>()));
            Assert.Equal(@"C:\", volumes.CalcVolumeList());
        }

        [Fact]
        public void AChangedManifestDropsTheUploadedFilesItNoLongerListsWithTheSameData()
        {
            using (var area = new DiskFileSystem())
            {
                var oldManifest = new Manifest();
                VolumeEntry c = oldManifest.AddVolume("C");
                FileEntry same = File(c, "same.txt", 1, 1);
                FileEntry changed = File(c, "changed.txt", 2, 1);
                FileEntry dropped = File(c, "dropped.txt", 3, 1);
                var newManifest = new Manifest();
                VolumeEntry c2 = newManifest.AddVolume("C");
                File(c2, "same.txt", 1, 1);
                File(c2, "changed.txt", 9, 1);
                foreach (FileEntry file in new[] { same, changed, dropped })
                {
                    area.CreateFile(file.ToFileProperties()).Close();
                }

                ManifestProcessingUtils.DeleteOldFiles(newManifest, oldManifest, area);

                Assert.True(area.Exists(same.ToFileProperties()));
                Assert.False(area.Exists(changed.ToFileProperties()));
                Assert.False(area.Exists(dropped.ToFileProperties()));
            }
        }

        [Fact]
        public void DataThatArrivesIsCopiedToTheOtherPathsWithTheSameContentAndMetadataGoesToTheSis()
        {
            using (var temp = new DiskFileSystem())
            {
                var dictionary = new MemoryBasedInternalDedupDictionary();
                var data = new Signature(1, 1);
                var meta = new Signature(2, 2);
                var first = new FileProperties { path = @"C\a.txt", signature = data, size = 2, type = FileType.PlainData };
                foreach (string path in new[] { @"C\a.txt", @"C\b.txt" })
                {
                    dictionary.AddDataInternalDedup(data, path);
                    dictionary.AddMetaInternalDedup(meta, path, EntryType.File);
                }
                var sis = new Mock<IDedupIndex>();
                var constructor = new FileConstructorWithoutMeta(temp, dictionary,
                    new UnifiedSingleComponentTracer(new MemorySavingActiveOnlyFilePartsTracer()),
                    new UnifiedSingleComponentTracer(new MemorySavingActiveOnlyFilePartsTracer()),
                    Mock.Of<IStoppableQueueStatus>(), Mock.Of<INetEnvironment>(), sis.Object, null);
                using (IFileStream stream = temp.CreateFile(first))
                {
                    stream.Write(Encoding.ASCII.GetBytes("hi"));
                }

                constructor.MarkDataPartValidated(first);
                Assert.True(constructor.IsDataNeeded(first));
                constructor.HandleDataPartArrived(first);
                var metaData = MetaData.DefaultMetaData;
                constructor.HandleMetaPartArrived(new FileProperties { path = @"C\a.txt", signature = meta }, false, metaData);

                var copy = new FileProperties { path = @"C\b.txt" };
                Assert.False(constructor.IsDataNeeded(copy));
                Assert.False(constructor.IsMetaNeeded(copy));
                Assert.True(temp.Exists(copy));
                sis.Verify(s => s.InsertMetaToSis(It.Is<FileProperties>(p => p.signature == meta), metaData));
                Assert.True(constructor.Stop(ServerError.Success));
            }
        }

        [Fact]
        public void ABatchingStopWaitsForTheQueuedWritesAndReportsOneThatFailed()
        {
            var scheduler = new Mock<IScheduler>();
            scheduler.Setup(s => s.Schedule(It.IsAny<Action<ITimer>>(), It.IsAny<object>()))
                     .Returns<Action<ITimer>, object>((callback, context) =>
                     {
                         var timer = new Mock<ITimer>();
                         timer.Setup(t => t.Reset()).Callback(() => callback(timer.Object));
                         return timer.Object;
                     });
            var inner = new Mock<IFileConstructor>();
            inner.Setup(c => c.Stop(It.IsAny<ServerError>())).Returns(true);
            var batch = new Mock<IBatchFileSystem>();
            var constructor = new BatchingFileConstructor(scheduler.Object, inner.Object, batch.Object);
            ServerError stopped = null;

            constructor.IncrementFilesToBeWrittenCount();
            constructor.IncrementFilesToBeWrittenCount();
            constructor.AsyncStop(ServerError.Success, (status, ok) => stopped = status);
            constructor.NotifyFileWasWritten(ServerError.InternalError);
            Assert.Null(stopped);
            constructor.NotifyFileWasWritten(ServerError.Success);

            Assert.Equal(ServerError.Code.InternalError, stopped.ErrorCode);
            batch.Verify(b => b.Flush());
            inner.Verify(c => c.Stop(It.Is<ServerError>(s => s.ErrorCode == ServerError.Code.InternalError)));
        }

        [Fact]
        public void AFileTwoLevelsBelowASkippedFolderIsPrunedWithTheFoldersCode()
        {
            DirectoryEntry skipped = new Manifest().AddVolume("C").AddDirectoryEntry("a");
            DirectoryEntry child = skipped.AddDirectoryEntry("b");
            FileEntry grandchild = child.AddFileEntry("c.txt");
            var skippedFiles = new Dictionary<string, UploadPartiallySucceededInfo>
            {
                { skipped.Path, new UploadPartiallySucceededInfo(32, skipped.Path) }
            };
            MethodInfo isPruned = typeof(UploadCompletion).GetMethod("IsNodeLocatedInFailedToUploadSubtree", BindingFlags.Static | BindingFlags.NonPublic);

            // The manifest is visited parent first, as PruneSkippedFiles does.
            Assert.True((bool)isPruned.Invoke(null, new object[] { skippedFiles, child }));
            Assert.True((bool)isPruned.Invoke(null, new object[] { skippedFiles, grandchild }));
            Assert.Equal(32, skippedFiles[grandchild.Path].IoErrorCode);
        }

        private static FileEntry File(EntryContainer parent, string name, int data, long size)
        {
            FileEntry file = parent.AddFileEntry(name);
            file.DataSignature = new Signature(data, data);
            file.MetaSignature = new Signature(data + 100, data);
            file.Size = size;
            file.Content = ManifestContent.Both;
            return file;
        }
    }
}
