using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Ralsalia.Agent.BranchCasting;
using Ralsalia.Agent.Handlers;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Net;
using Ralsalia.Net.Client;
using Xunit;
using ManifestTree = Ralsalia.Common.Manifest.Manifest;

namespace Ralsalia.Agent.Tests
{
    public class BatchDownloadTests
    {
        [Fact]
        public void PackagesRunOneAfterAnotherUnderOneTokenAndTheFirstFailureEndsTheBatch()
        {
            var events = new List<string>();
            var packages = new List<DownloadParametersPackage>
            {
                Package("a", 2, 100, events),
                Package("b", 3, 50, events),
                Package("c", 1, 10, events)
            };
            ServerError result = null;
            var tokens = new List<IPrivateProgressToken>();
            var manager = new BatchDownloadManager(packages, (mgr, package, token, localStore) =>
            {
                tokens.Add(token);
                events.Add("start " + package.ContextId);
                mgr.OnSingleDownloadComplete(package.ContextId == 2 ? ServerError.NetworkError : ServerError.Success);
            }, new EmptyLocalStore(), status => result = status);

            IProgressToken progress = manager.ProcessDownloadRequests();

            Assert.Equal(new[] { "start 1", "a Success", "start 2", "b NetworkError" }, events);
            Assert.Equal(ServerError.NetworkError, result);
            Assert.Same(tokens[0], tokens[1]);
            Assert.Equal(6UL, progress.TotalFiles);
            Assert.Equal(160UL, progress.TotalBytes);
        }

        [Fact]
        public void AnUrgentFileTheServerFailsWhileNoDataHandlerExistsIsReportedAndLetGo()
        {
            var threads = new Stub<IThreadSevices>().Answer("QueueWorkItem", args => { ((Action)args[0])(); return null; });
            var environment = new Stub<IRequestHandlerEnvironment>().Answer("get_ThreadServices", args => threads.Object);
            var server = new Stub<IRemoteServerChannel>().Answer("DownloadFile", args => { throw new IOException("link down"); });
            var controller = new DownloadController(null, null, null, environment.Object, server.Object, null, null);
            Set(controller, "currentPhase", "ServerDownload");
            Set(controller, "fileConstructor", new Stub<IFileConstructor>().Object);
            FileEntry file = new ManifestTree().AddVolume("C").AddFileEntry("a.dll");
            file.DataSignature = new Signature(1, 1);
            var results = new List<string>();

            controller.DownloadFile(file, (status, path) => results.Add(path + " " + status.ErrorCode));

            Assert.Equal(new[] { @"C:\a.dll NetworkError" }, results);
            Assert.Equal(0, controller.ConcurrentOnDemandDownloadCounter);
        }

        [Fact]
        public void ADownloadWhoseDataAllCameFromPeersStillAsksTheServerForTheRestOfItsEntries()
        {
            using (var disk = new DiskFileSystem())
            {
                var manifest = new ManifestTree();
                VolumeEntry volume = manifest.AddVolume("C");
                volume.Content = ManifestContent.Meta;
                FileEntry file = volume.AddFileEntry("a.dll");
                file.DataSignature = new Signature(1, 1);
                file.Size = 100;
                file.Content = ManifestContent.Data;
                manifest.SignManifest();
                var peersDone = new ManualResetEvent(false);
                var peers = new Stub<IPeerCacheAgentManager>().Answer("get_Active", args => true).Answer("RequestBaseImage", args =>
                {
                    ((OnBaseImageEntryAvailable)args[6])(file.Path, file.DataSignature, file.Size);
                    ((OnBaseImageAvailable)args[5])(ServerError.Success);
                    peersDone.Set();
                    return null;
                });
                var environment = new Stub<IRequestHandlerEnvironment>().Answer("RegisterResponseHandler", args => true)
                                                                         .Answer("get_AgentFileSystem", args => disk)
                                                                         .Answer("get_PeerCacheAgentManager", args => peers.Object)
                                                                         .Answer("CreateFileConstructor", args => new Stub<IFileConstructor>().Object);
                var server = new Stub<IRemoteServerChannel>();
                var staging = new Stub<IStagingArea>().Answer("NeedsFileData", args => true).Answer("HaveEnoughDiskspace", args => true);
                var controller = new DownloadController(disk, staging.Object, null, environment.Object, server.Object,
                    new DefaultNetEnvironment(), new BranchReflectorSubtransactionKeeper(1));
                ServerError result = null;

                controller.Download(1, 2, new DownloadParametersPackage
                {
                    Manifest = manifest,
                    ImageInfo = new ImageInfo(new ImageIdentifier(3, new ImageVersion(1, 0)), ImageType.MachineStreaming),
                    ContextId = 4
                }, new Stub<IPrivateProgressToken>().Object, null, status => { result = status; peersDone.Set(); });

                Assert.True(peersDone.WaitOne(TimeSpan.FromSeconds(30)), "the peers were never asked");
                Assert.Null(result);
                Assert.Single(server.CallsTo("PrepareDownload"));
            }
        }

        private static void Set(DownloadController controller, string name, object value)
        {
            FieldInfo field = typeof(DownloadController).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
            field.SetValue(controller, value is string && field.FieldType.IsEnum ? Enum.Parse(field.FieldType, (string)value) : value);
        }

        private static DownloadParametersPackage Package(string name, uint files, ulong bytes, List<string> events)
        {
            return new DownloadParametersPackage
            {
                Manifest = new ManifestTree { TotalDataCount = files, TotalFileSize = bytes },
                ContextId = name[0] - 'a' + 1,
                DownloadCompletionCallback = status => events.Add(name + " " + status.ErrorCode)
            };
        }
    }
}
