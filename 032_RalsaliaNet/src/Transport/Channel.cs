using System;
using System.Collections.Generic;
using System.Net.Sockets;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Net.Throttling;

namespace Ralsalia.Net.Transport
{
    /// <summary>
    /// A connection between two peers over a data socket and a control socket. Messages of the
    /// remote interfaces travel in order on the data socket, which the link limiter throttles;
    /// transport probes travel on the control socket, which a perpetual read loop serves, so they
    /// are answered whatever the handler is doing. A channel with only one socket carries both on
    /// it. Incoming calls are read one at a time: the handler asks for each with
    /// ReceiveNextMessage. A failed send or receive disconnects the channel once.
    /// </summary>
    public class Channel : IChannel
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(Channel));

        private readonly ISocket rpcSocket;
        private readonly ISocket probeSocket;
        private readonly ILinkRateLimiter rateLimiter;
        private readonly IMessageCodec codec;
        private readonly IMessageReader rpcReader;
        private readonly IMessageReader probeReader;
        private readonly IProbeHandler probeHandler;
        private readonly IDictionary<ISocket, SendQueue> senders = new Dictionary<ISocket, SendQueue>();
        private readonly object sync = new object();
        private bool probeLoopStarted;
        private bool closing;

        public Channel(ISocket controlSocket, ISocket dataSocket, ILinkRateLimiter rateLimiter, IProtocolFactory protocolFactory,
            IThrottledControlSocketWrapper controlSocketWrapper)
        {
            this.rateLimiter = rateLimiter;
            ISocket data = dataSocket == null ? null : protocolFactory.CreateThrottledSocket(dataSocket, rateLimiter);
            ISocket control = controlSocket == null ? null : controlSocketWrapper.CreateThrottledSocket(controlSocket, protocolFactory, rateLimiter);
            rpcSocket = data ?? control;
            probeSocket = control ?? data;

            codec = protocolFactory.CreateMessageCodec();
            rpcReader = protocolFactory.CreateMessageReader(rpcSocket, codec);
            probeReader = probeSocket == rpcSocket ? null : protocolFactory.CreateMessageReader(probeSocket, codec);
            probeHandler = protocolFactory.CreateProbeHandler();
            senders[rpcSocket] = new SendQueue(this, rpcSocket);
            senders[probeSocket] = probeSocket == rpcSocket ? senders[rpcSocket] : new SendQueue(this, probeSocket);
        }

        /// <summary>
        /// Receives the incoming calls and the connection's events; set before the first
        /// ReceiveNextMessage.
        /// </summary>
        public IChannelEventHandler EventHandler { get; set; }

        public ILinkRateLimiter RateLimiter
        {
            get { return rateLimiter; }
        }

        public Token GetToken(IMessage message)
        {
            return new Token(message.Id);
        }

        public void Send(IMessage message, Token token)
        {
            byte[] encoded = codec.EncodeMessage(message);
            senders[IsProbeMessage(message) ? probeSocket : rpcSocket].Enqueue(encoded, message, token);
        }

        public void ReceiveNextMessage()
        {
            StartProbeLoop();
            ReadNext(rpcReader, OnRpcMessageRead);
        }

        public void Probe(ProbeOptions options, OnProbeComplete callback)
        {
            StartProbeLoop();
            foreach (IMessage request in probeHandler.CreateProbeRequests(options, callback))
            {
                Send(request, null);
            }
        }

        public void SetStatContext(long context)
        {
            codec.SetStatContext(context);
        }

        public void Close(AbortCompletedCallback callback)
        {
            lock (sync)
            {
                closing = true;
            }
            Shutdown();
            callback();
            IChannelEventHandler handler = EventHandler;
            if (handler != null)
            {
                handler.OnCloseComplete();
            }
        }

        public void Dispose()
        {
            Close(() => { });
        }

        public override string ToString()
        {
            return string.Format("Channel[{0}]", rpcSocket);
        }

        private static bool IsProbeMessage(IMessage message)
        {
            return message.Command == MessageOpcode.TransportProbeRequest || message.Command == MessageOpcode.TransportProbeResponse;
        }

        private void StartProbeLoop()
        {
            lock (sync)
            {
                if (probeReader == null || probeLoopStarted || closing)
                {
                    return;
                }
                probeLoopStarted = true;
            }
            ReadNext(probeReader, OnProbeMessageRead);
        }

        private void ReadNext(IMessageReader reader, OnMessageRead callback)
        {
            lock (sync)
            {
                if (closing)
                {
                    return;
                }
            }
            reader.ReadMessage(callback);
        }

        private void OnRpcMessageRead(SocketError status, IMessage message, int size)
        {
            if (status != SocketError.Success)
            {
                OnConnectionFailed(status);
                return;
            }

            // A probe on a single-socket channel is answered here and reading goes on, since the
            // handler never sees it.
            if (IsProbeMessage(message))
            {
                HandleProbeMessage(message);
                ReadNext(rpcReader, OnRpcMessageRead);
                return;
            }

            logger.VerboseFormat("Received {0} on {1}", message, this);
            EventHandler.OnReceive(message);
        }

        private void OnProbeMessageRead(SocketError status, IMessage message, int size)
        {
            if (status != SocketError.Success)
            {
                OnConnectionFailed(status);
                return;
            }

            if (IsProbeMessage(message))
            {
                HandleProbeMessage(message);
            }
            else
            {
                logger.WarnFormat("Unexpected message {0} on the control socket of {1} ignored", message, this);
            }
            ReadNext(probeReader, OnProbeMessageRead);
        }

        private void HandleProbeMessage(IMessage message)
        {
            try
            {
                if (message.Command == MessageOpcode.TransportProbeRequest)
                {
                    Send(probeHandler.CreateProbeResponse(message), null);
                }
                else
                {
                    probeHandler.HandleProbeResponse(message);
                }
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e))
                {
                    throw;
                }
                logger.Warn(string.Format("Failed handling probe message {0}", message), e);
            }
        }

        private void OnSendComplete(IMessage message, Token token, SocketError status)
        {
            if (status != SocketError.Success && message.Command == MessageOpcode.TransportProbeRequest)
            {
                probeHandler.HandleProbeRequestFailure(message);
            }

            if (token != null && EventHandler != null)
            {
                EventHandler.OnSendComplete(token, status);
            }

            if (status != SocketError.Success)
            {
                OnConnectionFailed(status);
            }
        }

        /// <summary>
        /// The first failure tells the handler that the peer is gone; the channel is torn down
        /// once the handler has cleaned up. Failures while closing are the sockets going away.
        /// </summary>
        private void OnConnectionFailed(SocketError status)
        {
            lock (sync)
            {
                if (closing)
                {
                    return;
                }
                closing = true;
            }

            logger.DebugFormat("{0} disconnected: {1}", this, status);
            IChannelEventHandler handler = EventHandler;
            if (handler == null)
            {
                Shutdown();
                return;
            }
            handler.OnDisconnect(() =>
            {
                Shutdown();
                handler.OnCloseComplete();
            });
        }

        private void Shutdown()
        {
            lock (senders)
            {
                foreach (SendQueue sender in new HashSet<SendQueue>(senders.Values))
                {
                    sender.Clear();
                }
            }
            CloseSocket(rpcSocket);
            if (probeSocket != rpcSocket)
            {
                CloseSocket(probeSocket);
            }
            probeHandler.Dispose();
            rateLimiter.Dispose();
        }

        private static void CloseSocket(ISocket socket)
        {
            try
            {
                socket.Close();
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e))
                {
                    throw;
                }
                logger.Debug("Failed closing socket", e);
            }
        }

        /// <summary>
        /// Sends the encoded messages of one socket one after the other, since a stream takes one
        /// write at a time.
        /// </summary>
        private sealed class SendQueue
        {
            private readonly Channel channel;
            private readonly ISocket socket;
            private readonly Queue<PendingSend> pending = new Queue<PendingSend>();
            private bool sending;

            public SendQueue(Channel channel, ISocket socket)
            {
                this.channel = channel;
                this.socket = socket;
            }

            public void Enqueue(byte[] encoded, IMessage message, Token token)
            {
                var send = new PendingSend { Encoded = encoded, Message = message, Token = token };
                lock (pending)
                {
                    if (sending)
                    {
                        pending.Enqueue(send);
                        return;
                    }
                    sending = true;
                }
                Start(send);
            }

            public void Clear()
            {
                lock (pending)
                {
                    pending.Clear();
                }
            }

            private void Start(PendingSend send)
            {
                try
                {
                    socket.SendAsync(send.Encoded, send, OnSent);
                }
                catch (Exception e)
                {
                    if (ExceptionUtils.IsExceptionFatal(e))
                    {
                        throw;
                    }
                    logger.Debug("Send failed to start", e);
                    OnSent(socket, SocketError.NotConnected, send, 0);
                }
            }

            private void OnSent(ISocket sock, SocketError status, object cookie, int size)
            {
                var send = (PendingSend)cookie;
                PendingSend next = null;
                lock (pending)
                {
                    if (status == SocketError.Success && pending.Count > 0)
                    {
                        next = pending.Dequeue();
                    }
                    else
                    {
                        sending = false;
                    }
                }

                channel.OnSendComplete(send.Message, send.Token, status);
                if (next != null)
                {
                    Start(next);
                }
            }
        }

        private sealed class PendingSend
        {
            public byte[] Encoded;
            public IMessage Message;
            public Token Token;
        }
    }
}
