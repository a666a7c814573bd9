using Ralsalia.Agent.Tests;
using System;
using System.Collections.Generic;
using System.IO;
using Moq;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Server;
using Ralsalia.Server.Server;
using Ralsalia.Server.Server.RequestStates;
using Xunit;

namespace Ralsalia.Server.Server.Tests
{
    public class TransferTests
    {
        [Fact]
        public void ALargeBatchWaitsForTheCreditOfTheOneBeforeItAndSmallBatchesPass()
        {
            var throttle = new ThrottleManager("testThrottleCredits", "testThrottleThreshold");

            ThrottleRequestHandle first = throttle.AcquireHandle(10);
            Assert.False(first.IsRejected);
            Assert.True(throttle.AcquireHandle(10).IsRejected);
            Assert.False(throttle.AcquireHandle(0).IsRejected);

            throttle.ReleaseHandle(first);
            throttle.ReleaseHandle(first);
            ThrottleRequestHandle second = throttle.AcquireHandle(10);
            Assert.False(second.IsRejected);
            Assert.True(throttle.AcquireHandle(10).IsRejected);
        }

        [Theory]
        [InlineData(TerminationSource.Suspend, ServerError.Code.Suspended)]
        [InlineData(TerminationSource.Network, ServerError.Code.NetworkError)]
        [InlineData(TerminationSource.CancelByUser, ServerError.Code.CanceledByUser)]
        public void ATerminatedUploadTellsTheClientWhyAndGivesBackItsThrottleCredit(TerminationSource source, ServerError.Code expected)
        {
            var common = new Mock<IServerCommonEnvironment>();
            var env = new Mock<IServerEnvironment>();
            env.Setup(e => e.ServerCommonEnvironment).Returns(common.Object);
            var throttle = new ThrottleManager("testUploadCredits", "testUploadThreshold");
            var handler = new Mock<IDataHandler>();
            handler.Setup(h => h.Terminate(It.IsAny<AbortCompletedCallback>())).Callback<AbortCompletedCallback>(c => c());
            handler.Setup(h => h.CleanUp(It.IsAny<bool>(), It.IsAny<AbortCompletedCallback>())).Callback<bool, AbortCompletedCallback>((s, c) => c());
            var constructor = new Mock<Ralsalia.Common.Dedup.IAsyncFileConstructor>();

            var request = new UploadRequest(7, env.Object, Mock.Of<IConfigEnvironment>(), new Pvd(),
                new EndPointImageInfo(), false, throttle)
            {
                DataHandler = handler.Object,
                UploadFileConstructor = constructor.Object,
                UploadThrottleHandle = throttle.AcquireHandle(10)
            };
            bool done = false;
            request.Terminate(source, () => done = true);

            Assert.True(done);
            handler.Verify(h => h.XmitComplete(It.Is<ServerError>(s => s.ErrorCode == expected)));
            constructor.Verify(c => c.Stop(It.Is<ServerError>(s => s.ErrorCode == expected)));
            Assert.False(throttle.AcquireHandle(10).IsRejected);
        }

        [Fact]
        public void ClearingTheDownloadTempAreaLeavesTheFileLevelRestoreOne()
        {
            using (var disk = new DiskFileSystem())
            {
                var context = new Mock<IServerConnector>();
                context.Setup(c => c.DeviceId).Returns(new ContainerId(42));
                var manifestId = new Signature(1, 2);
                string download = ServerCoreUtils.GetDownloadTempManifestPath(context.Object, manifestId, false);
                string restore = ServerCoreUtils.GetDownloadTempManifestPath(context.Object, manifestId, true);
                disk.CreateFile(FileProperties.DiskOnly(download), FileStreamFlags.Overwrite).Close();
                disk.CreateFile(FileProperties.DiskOnly(restore), FileStreamFlags.Overwrite).Close();

                StaticUtils.ClearDownloadTempDataStructures(disk, context.Object.DeviceId, false);
                StaticUtils.ClearDownloadTempDataStructures(disk, new ContainerId(43), true);

                Assert.False(File.Exists(disk.Full(download)));
                Assert.True(File.Exists(disk.Full(restore)));
            }
        }
    }
}
