using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralsalia.Agent.BranchCasting;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Xunit;

namespace Ralsalia.Agent.Tests
{
    public class BranchReflectorCacheTests
    {
        [Fact]
        public void AFileWrittenToTheCacheIsFoundByTheSignatureOfItsContent()
        {
            using (var disk = new DiskFileSystem())
            {
                var cache = new BranchReflectorCache(disk, 1000);
                cache.Load();
                Signature added = Add(cache, @"c:\windows\a.dll", 1, 100);

                Assert.True(cache.IsInCache(added));
                using (IFileStream stream = cache.OpenFileRead(added))
                {
                    var read = new byte[100];
                    Assert.Equal(100, stream.Read(read, 0, read.Length));
                    Assert.Equal(Content(1, 100), read);
                }
                Assert.False(cache.IsInCache(SignatureOf(Content(2, 100))));
                Assert.Null(cache.OpenFileRead(SignatureOf(Content(2, 100))));
            }
        }

        [Fact]
        public void OverItsLimitTheCacheEvictsTheOldestFilesFirst()
        {
            using (var disk = new DiskFileSystem())
            {
                var cache = new BranchReflectorCache(disk, 250);
                cache.Load();
                Signature first = Add(cache, @"c:\a", 1, 100);
                Signature second = Add(cache, @"c:\b", 2, 100);
                Signature third = Add(cache, @"c:\c", 3, 100);

                Assert.False(cache.IsInCache(first));
                Assert.True(cache.IsInCache(second));
                Assert.True(cache.IsInCache(third));

                cache.MaxSize = 100;
                Assert.False(cache.IsInCache(second));
                Assert.True(cache.IsInCache(third));
            }
        }

        [Fact]
        public void ALoadAfterARestartKeepsTheCachedFilesAndEvictsBeyondANewLimit()
        {
            using (var disk = new DiskFileSystem())
            {
                var cache = new BranchReflectorCache(disk, 1000);
                cache.Load();
                Signature first = Add(cache, @"c:\a", 1, 100);
                Signature second = Add(cache, @"c:\b", 2, 100);
                IBranchReflectorCacheWriter unfinished = cache.AddFile(@"c:\c");
                unfinished.Write(Content(3, 10), 0, 10);
                unfinished.Dispose();

                var restarted = new BranchReflectorCache(disk, 150);
                restarted.Load();

                Assert.Equal(1, new[] { first, second }.Count(restarted.IsInCache));
                Assert.Empty(disk.ListFiles(@"tmp\"));
            }
        }

        [Fact]
        public void AFileAReflectorDownloadsIsAlsoAddedToItsCacheWhenClosed()
        {
            using (var cacheDisk = new DiskFileSystem())
            using (var target = new DiskFileSystem())
            {
                var cache = new BranchReflectorCache(cacheDisk, 1000);
                cache.Load();
                byte[] content = Content(4, 300);

                IFileStream file = new ProxyFileCreator(target, cache).CreateFile(new FileProperties { path = @"c:\d.bin" });
                file.Write(content, 0, 100);
                file.Write(content, 100, 200);
                Assert.False(cache.IsInCache(SignatureOf(content)));
                file.Close();

                Assert.True(cache.IsInCache(SignatureOf(content)));
                Assert.Equal(content, File.ReadAllBytes(target.Full(@"c:\d.bin")));
            }
        }

        [Fact]
        public void AWriterDisposedUnfinishedLetsTheSamePathBeCachedAgain()
        {
            using (var disk = new DiskFileSystem())
            {
                var cache = new BranchReflectorCache(disk, 1000);
                cache.Load();
                IBranchReflectorCacheWriter unfinished = cache.AddFile(@"c:\a");
                unfinished.Write(Content(1, 10), 0, 10);
                unfinished.Dispose();

                Assert.True(cache.IsInCache(Add(cache, @"c:\a", 1, 100)));
            }
        }

        [Fact]
        public void ADownloadAskedFromTheCallbackOfTheLastOneStartsAndReportsItsResult()
        {
            var store = new Stub<IBranchReflectorManifestStore>()
                .Answer("AddManifest", args => new Stub<IBranchReflectorManifestStoreWriter>().Object);
            var agent = new Stub<IAgent>()
                .Answer("GetBiManifest", args => { ((Action<ServerError>)args[2])(ServerError.NetworkError); return null; });
            var downloader = new BranchReflectorFileDownloader(store.Object, new Stub<IBranchReflectorCache>().Object);
            downloader.Init(agent.Object);
            var image = new ImageInfo(new ImageIdentifier(3, new ImageVersion(1, 0)), ImageType.Machine);
            var files = new List<Signature> { SignatureOf(Content(1, 10)) };
            var results = new List<ServerError>();

            downloader.DownloadFiles(image, 7, files, first =>
            {
                results.Add(first);
                downloader.DownloadFiles(image, 7, files, results.Add);
            });

            Assert.Equal(new[] { ServerError.NetworkError, ServerError.NetworkError }, results);
        }

        private static Signature Add(IBranchReflectorCache cache, string originalPath, byte seed, int length)
        {
            byte[] content = Content(seed, length);
            IBranchReflectorCacheWriter writer = cache.AddFile(originalPath);
            writer.Write(content, 0, content.Length);
            writer.Close();
            return SignatureOf(content);
        }

        private static byte[] Content(byte seed, int length)
        {
            var content = new byte[length];
            for (int i = 0; i < length; i++)
            {
                content[i] = (byte)(seed * 31 + i);
            }
            return content;
        }

        private static Signature SignatureOf(byte[] content)
        {
            using (var calc = new SignatureCalc())
            {
                calc.ProcessBlock(content, 0, content.Length);
                return calc.FinishCalculation();
            }
        }
    }
}
