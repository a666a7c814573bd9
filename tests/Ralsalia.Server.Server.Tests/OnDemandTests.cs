using Ralsalia.Agent.Tests;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Moq;
using Ralsalia.Common;
using Ralsalia.Common.Signatures;
using Ralsalia.Net;
using Ralsalia.Net.Client;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Net.DataTransfer.TransferStreams;
using Ralsalia.Server.Server.Download;
using Xunit;

namespace Ralsalia.Server.Server.Tests
{
    public class OnDemandTests
    {
        [Fact]
        public void DemandedFilesAreSentInTurnAndTheTransferStaysOpenUntilTheSupplierEnds()
        {
            using (var disk = new DiskFileSystem())
            {
                File.WriteAllText(disk.Full("a.txt"), "first");
                File.WriteAllText(disk.Full("b.txt"), "second");
                var target = new RecordingTarget();
                ServerError completion = null;
                var supplier = new OnDemandFileSupplier(new Mock<INetEnvironment>().Object, new FileOpenerIndex(disk, null), null,
                    new Mock<IOptimizationOptions>().Object, status => completion = status);
                new DataTransferer(supplier, 4096, target).BeginTransfer();

                supplier.DemandFile("a.txt", new Signature(1, 1), 5, 0);
                Assert.True(target.WaitFor("a.txt=first"));
                supplier.DemandFile("b.txt", new Signature(2, 2), 6, 0);
                Assert.True(target.WaitFor("b.txt=second"));
                Assert.Null(target.Completed);

                supplier.OnComplete(ServerError.CancelledByUser);
                Assert.True(target.WaitFor("complete"));
                Assert.Equal(ServerError.Code.CanceledByUser, target.Completed.ErrorCode);
                Assert.Equal(ServerError.CancelledByUser, completion);
            }
        }

        private sealed class RecordingTarget : IXmitTarget
        {
            private readonly Dictionary<int, string> names = new Dictionary<int, string>();
            private readonly Dictionary<int, StringBuilder> contents = new Dictionary<int, StringBuilder>();
            private readonly List<string> events = new List<string>();

            public ServerError Completed { get; private set; }

            public bool WaitFor(string expected)
            {
                lock (events)
                {
                    while (!events.Contains(expected))
                    {
                        if (!Monitor.Wait(events, 10000))
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }

            public void OpenStream(int streamId, TransferStreamInfo info, OnXmitBlockSent callback)
            {
                lock (events)
                {
                    names[streamId] = info.Name;
                    contents[streamId] = new StringBuilder();
                }
                ThreadPool.QueueUserWorkItem(_ => callback());
            }

            public void XmitStreamBlock(int streamId, byte[] block, bool isLast, OnXmitBlockSent callback)
            {
                lock (events)
                {
                    contents[streamId].Append(Encoding.ASCII.GetString(block));
                    if (isLast)
                    {
                        events.Add(names[streamId] + "=" + contents[streamId]);
                        Monitor.PulseAll(events);
                    }
                }
                ThreadPool.QueueUserWorkItem(_ => callback());
            }

            public void XmitComplete(ServerError status, OnXmitBlockSent callback)
            {
                lock (events)
                {
                    Completed = status;
                    events.Add("complete");
                    Monitor.PulseAll(events);
                }
                callback();
            }
        }
    }
}
