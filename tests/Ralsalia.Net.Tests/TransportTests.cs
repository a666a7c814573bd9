using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Ralsalia.Common;
using Ralsalia.Common.DataStructures;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Net.Throttling;
using Ralsalia.Net.Transport;
using Xunit;

namespace Ralsalia.Net.Tests
{
    public class TransportTests
    {
        [Fact]
        public void AMessageSentOnOneEndOfALoopbackChannelArrivesWithItsOpcodeAtTheOther()
        {
            using (var pair = new LoopbackPair())
            {
                var received = new Recorder();
                pair.Server.EventHandler = received;
                pair.Server.ReceiveNextMessage();

                var parameters = new Dictionary<string, object> { { "0", 42L }, { "1", "hello" }, { "2", new byte[300] } };
                pair.Client.Send(new Message(7, MessageOpcode.ServerEcho, MessageFlags.Compressed, parameters), null);

                IMessage message = received.Next();
                Assert.Equal(MessageOpcode.ServerEcho, message.Command);
                Assert.Equal(7, message.Id);
                Assert.Equal(42L, message.Parameters["0"]);
                Assert.Equal("hello", message.Parameters["1"]);
                Assert.Equal(300, ((byte[])message.Parameters["2"]).Length);
            }
        }

        [Fact]
        public void AFlushStillCompletesAfterTheHandlerThrewOnATask()
        {
            var controller = new ExecutionController(new ExecutionQueueGlobalMemoryPool(1 << 20, 1 << 20), 1, 1);
            controller.RegisterHandler((task, markCompleted) => { throw new InvalidOperationException("handler failed"); });
            controller.AddTask(new CloseStreamTask(1, "file"), task => { }, false);

            var flushed = new ManualResetEvent(false);
            controller.Flush(() => flushed.Set());

            Assert.True(flushed.WaitOne(TimeSpan.FromSeconds(5)), "the flush never completed");
        }

        [Fact]
        public void AValueOfAFrameworkClassIsRefusedOnDecodeWhileAnUnsignedLongStillArrives()
        {
            var codec = new MessageCodec();
            var progress = new Dictionary<string, object> { { "0", 12UL } };
            byte[] accepted = codec.EncodeMessage(new Message(1, MessageOpcode.ServerEcho, MessageFlags.None, progress));
            var list = new Dictionary<string, object> { { "0", new List<string> { "a" } } };
            byte[] refused = codec.EncodeMessage(new Message(2, MessageOpcode.ServerEcho, MessageFlags.None, list));

            Assert.Equal(12UL, codec.DecodeMessage(accepted, codec.MessageHeaderSize, accepted.Length - codec.MessageHeaderSize).Parameters["0"]);
            Assert.Throws<System.IO.InvalidDataException>(() => codec.DecodeMessage(refused, codec.MessageHeaderSize, refused.Length - codec.MessageHeaderSize));
        }

        [Fact]
        public void AProxyCallRunsTheMethodBoundToItsOpcodeAtThePeer()
        {
            using (var pair = new LoopbackPair())
            {
                var dispatcher = new EchoDispatcher();
                var serverSide = new RpcChannelEventHandler<IEcho, EchoDispatcher, IEcho, EchoProxy>(dispatcher, new EchoProxy());
                pair.Server.EventHandler = serverSide;
                serverSide.OnChannelCreated(pair.Server);

                var proxy = new EchoProxy { TransportChannel = pair.Client };
                proxy.Echo(5, "ping");

                Assert.True(dispatcher.Called.WaitOne(TimeSpan.FromSeconds(10)));
                Assert.Equal("5:ping", dispatcher.Text);
            }
        }

        [Fact]
        public void AListenerPairsAClientsControlAndDataSocketsIntoOneChannelThatCarriesItsCalls()
        {
            var net = new DefaultNetEnvironment();
            var dispatcher = new EchoDispatcher();
            var handlers = new EchoHandlerFactory(dispatcher);
            var listening = new ManualResetEvent(false);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var endpoint = (IPEndPoint)probe.LocalEndpoint;
            probe.Stop();
            using (new Listener(new TcpSocketWrapper(), endpoint, 10, new DefaultProtocolFactory(), handlers, handlers, net,
                new PublisherCallbackManager(() => listening.Set(), () => { })))
            {
                Assert.True(listening.WaitOne(TimeSpan.FromSeconds(10)), "the listener never bound");
                var negotiated = new CountdownEvent(2);
                var statuses = new List<ServerError>();
                ISocket control = new TcpSocketWrapper(endpoint, "localhost");
                ISocket data = new TcpSocketWrapper(endpoint, "localhost");
                foreach (var pair in new[] { Tuple.Create(control, ConnectionToken.SocketType.Control), Tuple.Create(data, ConnectionToken.SocketType.Data) })
                {
                    pair.Item1.ConnectAsync(endpoint, (connected, status) => net.CreateProtocolNegotiator().InitiateProtocolNegotiation(connected,
                        (socket, result, token) => { lock (statuses) statuses.Add(result); negotiated.Signal(); },
                        new ConnectionToken(77, pair.Item2)));
                }
                Assert.True(negotiated.Wait(TimeSpan.FromSeconds(10)), "negotiation did not finish");
                Assert.Equal(new[] { ServerError.Success, ServerError.Success }, statuses);

                using (var channel = new Channel(control, data, new DummyLinkRateLimiter(), new DefaultProtocolFactory(), new ServerThrottledControlSocketWrapper()))
                {
                    new EchoProxy { TransportChannel = channel }.Echo(5, "ping");

                    Assert.True(dispatcher.Called.WaitOne(TimeSpan.FromSeconds(10)), "the call never reached the listener's channel");
                    Assert.Equal("5:ping", dispatcher.Text);
                    Assert.Equal(1, handlers.Created);
                }
            }
        }

        [Fact]
        public void AListenerClosesAnOldClientsSocketWhenItsHandlerCannotBeCreated()
        {
            var net = new DefaultNetEnvironment();
            var failing = new ThrowingHandlerFactory();
            var listening = new ManualResetEvent(false);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var endpoint = (IPEndPoint)probe.LocalEndpoint;
            probe.Stop();
            using (new Listener(new TcpSocketWrapper(), endpoint, 10, new DefaultProtocolFactory(), failing, failing, net,
                new PublisherCallbackManager(() => listening.Set(), () => { })))
            {
                Assert.True(listening.WaitOne(TimeSpan.FromSeconds(10)), "the listener never bound");
                var closed = new ManualResetEvent(false);
                ISocket client = new TcpSocketWrapper(endpoint, "localhost");
                client.ConnectAsync(endpoint, (connected, status) => new ProtocolNegotiator(new ProtocolVersion(1, 0, 0, 0), new Ralsalia.Common.Time.Scheduler())
                    .InitiateProtocolNegotiation(connected, (socket, result, token) =>
                        socket.ReceiveAsync(new byte[1], null, (s, received, cookie, size) => { if (size == 0) closed.Set(); }),
                        new ConnectionToken(5, ConnectionToken.SocketType.Control)));

                Assert.True(closed.WaitOne(TimeSpan.FromSeconds(10)), "the listener left the old client's socket open");
                client.Close();
            }
        }

        private sealed class ThrowingHandlerFactory : IChannelEventHandlerFactory
        {
            public IChannelEventHandler GetHandler()
            {
                throw new InvalidOperationException("no handler");
            }
        }

        private sealed class EchoHandlerFactory : IChannelEventHandlerFactory
        {
            private readonly EchoDispatcher dispatcher;
            public int Created;

            public EchoHandlerFactory(EchoDispatcher dispatcher)
            {
                this.dispatcher = dispatcher;
            }

            public IChannelEventHandler GetHandler()
            {
                Interlocked.Increment(ref Created);
                return new RpcChannelEventHandler<IEcho, EchoDispatcher, IEcho, EchoProxy>(dispatcher, new EchoProxy());
            }
        }

        public interface IEcho
        {
            [TransportOpcode(MessageOpcode.PeerEcho)]
            void Echo(long requestId, string text);
        }

        public class EchoDispatcher : IEcho, IRpcDispatchable
        {
            public readonly ManualResetEvent Called = new ManualResetEvent(false);
            public string Text;

            public void Echo(long requestId, string text)
            {
                Text = requestId + ":" + text;
                Called.Set();
            }

            public void OnConnect()
            {
            }

            public void OnConnectFailure(SocketError status)
            {
            }

            public void OnDisconnect(AbortCompletedCallback abortCallback)
            {
                abortCallback();
            }

            public bool MethodPerformsReceiveNextManually(MessageOpcode opcode)
            {
                return false;
            }
        }

        public class EchoProxy : RpcBasicProxy, IEcho
        {
            public void Echo(long requestId, string text)
            {
                SendRpcCommand(MessageOpcode.PeerEcho, requestId, text);
            }
        }

        private sealed class Recorder : IChannelEventHandler
        {
            private readonly Queue<IMessage> messages = new Queue<IMessage>();
            private readonly SemaphoreSlim arrived = new SemaphoreSlim(0);

            public IMessage Next()
            {
                Assert.True(arrived.Wait(TimeSpan.FromSeconds(10)), "no message arrived");
                lock (messages)
                {
                    return messages.Dequeue();
                }
            }

            public void OnReceive(IMessage message)
            {
                lock (messages)
                {
                    messages.Enqueue(message);
                }
                arrived.Release();
            }

            public void OnChannelCreated(IChannel newChannel)
            {
            }

            public void OnChannelCreationFailed(SocketError status)
            {
            }

            public void OnDisconnect(AbortCompletedCallback callback)
            {
                callback();
            }

            public void OnCloseComplete()
            {
            }

            public void OnSendComplete(Token token, SocketError status)
            {
            }
        }

        /// <summary>
        /// Two channels joined by loopback TCP sockets (one socket each way, as a channel of an
        /// old client has).
        /// </summary>
        private sealed class LoopbackPair : IDisposable
        {
            public LoopbackPair()
            {
                var listener = new TcpSocketWrapper();
                listener.BindAndListen(new IPEndPoint(IPAddress.Loopback, 0), 1);
                var endpoint = (IPEndPoint)listener.Socket.LocalEndPoint;

                ISocket accepted = null;
                var acceptDone = new ManualResetEvent(false);
                listener.AcceptAsync((status, raw) =>
                {
                    accepted = listener.InitNewSocket(raw);
                    acceptDone.Set();
                });

                var client = new TcpSocketWrapper(endpoint, "localhost");
                var connectDone = new ManualResetEvent(false);
                SocketError connectStatus = SocketError.SocketError;
                client.ConnectAsync(endpoint, (s, status) =>
                {
                    connectStatus = status;
                    connectDone.Set();
                });
                Assert.True(connectDone.WaitOne(TimeSpan.FromSeconds(10)) && acceptDone.WaitOne(TimeSpan.FromSeconds(10)));
                Assert.Equal(SocketError.Success, connectStatus);
                listener.Close();

                Client = new Channel(client, null, new DummyLinkRateLimiter(), new DefaultProtocolFactory(), new ServerThrottledControlSocketWrapper());
                Server = new Channel(accepted, null, new DummyLinkRateLimiter(), new DefaultProtocolFactory(), new ServerThrottledControlSocketWrapper());
            }

            public Channel Client { get; private set; }

            public Channel Server { get; private set; }

            public void Dispose()
            {
                Client.Dispose();
                Server.Dispose();
            }
        }
    }
}
