using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Ralsalia.Agent.BranchCasting;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Net;
using Xunit;
using ManifestTree = Ralsalia.Common.Manifest.Manifest;

namespace Ralsalia.Agent.Tests
{
    [Collection("ConfigEnvironment")]
    public class BranchReflectorLoopbackTests : IDisposable
    {
        private readonly StandaloneConfigEnvironmentProvider config = new StandaloneConfigEnvironmentProvider();
        private readonly DiskFileSystem reflectorDisk = new DiskFileSystem();
        private readonly DiskFileSystem peerDisk = new DiskFileSystem();
        private readonly INetEnvironment netEnvironment = new DefaultNetEnvironment();
        private readonly Stub<IAgent> reflectorAgent = new Stub<IAgent>();
        private readonly LocalStore localFiles = new LocalStore();
        private readonly BranchReflectorServer reflector;
        private readonly int port = FreePort();
        private readonly byte[] content = new byte[40000];
        private readonly Signature signature;

        public BranchReflectorLoopbackTests()
        {
            ConfigEnvironment.SetProvider(config);
            config.SetConfigString("branchReflectorBindPort", port.ToString());
            config.SetConfigString("branchReflectorTargetHostName", "127.0.0.1");
            config.SetConfigString("branchPeersProximityMs", "5000");
            new Random(7).NextBytes(content);
            signature = localFiles.Add(reflectorDisk, @"c:\windows\system32\a.dll", content);
            reflector = new BranchReflectorServer(netEnvironment, new StructuresCreator(reflectorDisk, localFiles), new Stub<IEventReporter>().Object);
            reflector.Agent = reflectorAgent.Object;
            reflector.Startup();
            WaitUntilListening();
        }

        public void Dispose()
        {
            reflector.Shutdown();
            reflectorDisk.Dispose();
            peerDisk.Dispose();
            ConfigEnvironment.SetProvider(new EmptyConfigEnvironmentProvider());
        }

        [Fact]
        public void APeerGetsAFileTheReflectorHoldsAfterPassingTheProximityEcho()
        {
            var manifest = new ManifestTree();
            FileEntry file = manifest.AddVolume("C").AddFileEntry("a.dll");
            file.DataSignature = signature;
            file.Size = content.Length;
            file.Content = ManifestContent.Data;
            manifest.SignManifest();

            var peer = new PeerCacheAgent(new PeerCacheConnector(netEnvironment) { Host = "127.0.0.1:" + port },
                                          new PeerEnvironment(1, new ThreadSevices()));
            var items = new List<string>();
            ServerError result = null;
            var done = new ManualResetEvent(false);
            peer.RequestBaseImage(7, new ImageInfo(new ImageIdentifier(3, new ImageVersion(1, 0)), ImageType.Machine), manifest,
                                  peerDisk, false, status => { result = status; done.Set(); },
                                  (path, sig, size) => items.Add(path + ":" + size));

            Assert.True(done.WaitOne(TimeSpan.FromSeconds(30)), "the reflector never completed the request");
            Assert.Equal(ServerError.Success, result);
            Assert.Equal(new[] { @"C:\a.dll:40000" }, items);
            Assert.Equal(content, File.ReadAllBytes(peerDisk.Full(@"C:\a.dll")));
            Assert.Contains(reflectorAgent.CallsTo("UpdateConnectedClients"), args => ((long[])args[0]).Length == 1 && ((long[])args[0])[0] == 7);
            peer.Shutdown();
        }

        [Fact]
        public void ABlockWrittenAfterTheRequestWasCancelledIsDroppedQuietly()
        {
            var block = new byte[] { 1, 2, 3 };
            Signature blockSignature;
            using (var calc = new SignatureCalc())
            {
                blockSignature = calc.CalculateSignature(block);
            }
            var manifest = new ManifestTree();
            FileEntry file = manifest.AddVolume("C").AddFileEntry("b.dll");
            file.DataSignature = blockSignature;
            file.Size = block.Length;
            file.Content = ManifestContent.Data;
            manifest.SignManifest();
            var channel = new Stub<IRemotePeerChannel>();
            var tester = new Stub<IProximityTester>().Answer("HandleEchoResponse", args => true).Answer("get_Success", args => true);
            var env = new Stub<IPeerEnvironment>().Answer("get_ThreadServices", args => new InlineThreads())
                                                  .Answer("CreateProximityTester", args => tester.Object);
            var written = new Stub<IFileStream>();
            var peer = new PeerCacheAgent(new Stub<IPeerConnector>().Answer("EndConnect", args => channel.Object).Object, env.Object);
            var results = new List<ServerError>();
            var items = new List<string>();
            peer.RequestBaseImage(7, new ImageInfo(new ImageIdentifier(3, new ImageVersion(1, 0)), ImageType.Machine), manifest,
                                  new Stub<IFileCreator>().Answer("CreateFile", args => written.Object).Object, false,
                                  status => results.Add(status), (path, sig, size) => items.Add(path));
            peer.OnConnect();
            peer.Echo(false);
            peer.OpenStream(1, blockSignature);
            peer.XmitStreamBlock(1, block, true);

            peer.CancelActiveRequests();
            ((FileIoEventHandler)written.CallsTo("BeginWrite")[0][3])(written.Object, IoStatus.Success, block, block.Length, null);

            Assert.Equal(new[] { ServerError.CancelledByUser }, results);
            Assert.Empty(items);
            Assert.Empty(channel.CallsTo("ReadNextMessage"));
        }

        private sealed class InlineThreads : IThreadSevices
        {
            public void QueueWorkItem(Action callback)
            {
                callback();
            }

            public void QueueWorkItem<T>(Action<T> callback, T param)
            {
                callback(param);
            }
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int free = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return free;
        }

        private void WaitUntilListening()
        {
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// The reflector serves the local files of its desktop through its second cache level.
        /// </summary>
        private sealed class StructuresCreator : IBranchReflectorStructuresCreator
        {
            private readonly IFileSystem disk;
            private readonly ILocalStore localFiles;

            public StructuresCreator(IFileSystem disk, ILocalStore localFiles)
            {
                this.disk = disk;
                this.localFiles = localFiles;
            }

            public IBranchReflectorCache CreateCache(Action<Exception> callbackOnFailure)
            {
                var indexed = new ReceptiveLocalFilesCache(null);
                indexed.InitiateIndexOnCache(localFiles);
                return new BranchReflectorTwoLevelCache(null, new BranchReflectorVssBasedCache(indexed));
            }

            public IBranchReflectorFileDownloader CreateFileDownloader(IBranchReflectorCache brCache)
            {
                return new BranchReflectorFileDownloader(new BranchReflectorManifestStore(disk), brCache);
            }
        }

        private sealed class LocalStore : ILocalStore
        {
            private readonly List<LocalStoreEntry> entries = new List<LocalStoreEntry>();
            private DiskFileSystem disk;

            public Signature Add(DiskFileSystem onDisk, string path, byte[] content)
            {
                disk = onDisk;
                Directory.CreateDirectory(Path.GetDirectoryName(disk.Full(path)));
                File.WriteAllBytes(disk.Full(path), content);
                Signature signature;
                using (var calc = new SignatureCalc())
                {
                    signature = calc.CalculateSignature(content);
                }
                entries.Add(new LocalStoreEntry(path, signature, default(Signature), FileAttributes.Normal));
                return signature;
            }

            public IFileStream GetFileStream(string path)
            {
                return disk.OpenFileRead(new FileProperties { path = path });
            }

            public MetaData GetMetaData(string path)
            {
                return null;
            }

            public IEnumerable<LocalStoreEntry> EnumerateEntries()
            {
                return entries;
            }

            public FileSystemId Id
            {
                get { return FileSystemId.Undefined; }
            }
        }
    }
}
