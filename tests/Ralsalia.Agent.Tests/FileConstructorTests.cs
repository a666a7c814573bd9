using System.Collections.Generic;
using System.IO;
using Ralsalia.Agent.Handlers;
using Ralsalia.Agent.Streaming;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Net;
using Xunit;

namespace Ralsalia.Agent.Tests
{
    public class FileConstructorTests
    {
        private static readonly Signature Data = new Signature(5, 5);
        private readonly List<string> completed = new List<string>();

        [Fact]
        public void AFileIsCompleteOnceBothPartsAreThereAndEarlyMetadataWaitsForTheDataStream()
        {
            using (var disk = new DiskFileSystem())
            {
                FileConstructor constructor = Create(disk, new StreamingInternalDedupDictionary());
                var meta = new MetaData(FileAttributes.Normal, new byte[0], false);

                constructor.HandleMetaPartArrived(new FileProperties { path = @"c:\a", signature = new Signature(9, 9) }, false, meta);
                Assert.Empty(completed);
                Assert.True(constructor.IsDataNeeded(new FileProperties { path = @"c:\a" }));
                Assert.Same(meta, constructor.MarkMetaPartArrivedBeforeDataSet(new FileProperties { path = @"c:\a" }));

                constructor.HandleDataPartArrived(new FileProperties { path = @"c:\a", signature = Data, size = 0 });
                constructor.MarkMetaNotNeeded(new FileProperties { path = @"c:\b" });
                constructor.MarkDataNotNeeded(new FileProperties { path = @"c:\b" });

                Assert.Equal(new[] { @"c:\a", @"c:\b" }, completed);
                Assert.False(constructor.IsDataNeeded(new FileProperties { path = @"c:\a" }));
            }
        }

        [Fact]
        public void DataThatArrivesForOnePathIsCopiedToThePathsSharingItsContent()
        {
            using (var disk = new DiskFileSystem())
            {
                var duplicates = new MemoryBasedInternalDedupDictionary();
                duplicates.AddDataInternalDedup(Data, @"c:\a");
                duplicates.AddDataInternalDedup(Data, @"c:\b");
                duplicates.Compress();
                FileConstructor constructor = Create(disk, duplicates);
                Directory.CreateDirectory(disk.Full(@"c:\"));
                File.WriteAllText(disk.Full(@"c:\a"), "shared");

                constructor.HandleDataPartArrived(new FileProperties { path = @"c:\a", signature = Data, size = 6 });
                constructor.MarkMetaNotNeeded(new FileProperties { path = @"c:\b" });
                constructor.MarkMetaNotNeeded(new FileProperties { path = @"c:\a" });

                Assert.Equal(new[] { @"c:\b", @"c:\a" }, completed);
                Assert.Equal("shared", File.ReadAllText(disk.Full(@"c:\b")));
                Assert.True(constructor.Stop(Ralsalia.Common.ServerError.Success));
            }
        }

        private FileConstructor Create(DiskFileSystem disk, IInternalDedupDictionary duplicates)
        {
            return new FileConstructor(disk, completed.Add, duplicates, new Stub<IFileInfoCache>().Object,
                                       new Stub<INetEnvironment>().Object, new EmptyWriteOnlyDedupIndex(null));
        }
    }
}
