/*
 * Drives one TCP connection that repeatedly sends a fixed random buffer to measure transport
 * throughput. Go resolves the host and starts an asynchronous connect. OnConnect switches state
 * and begins the send loop, where each completed send counts the buffer and queues the next one.
 * When the byte target is reached, the client shuts the socket down and marks itself Done. Any
 * socket error closes the socket and queues a new connect on a worker thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Net.Transport;

namespace Ralsalia.Agent.TransportThroughputTest
{
    public class ThroughputClient
    {
        public enum State
        {
            WaitingForConnection,
            ConnectedAndSending,
            Done
        }

        public State state { get; private set; }
        private readonly long kbToSend;
        private readonly byte[] buffer;
        private IPEndPoint ipEndPoint;
        private GenericSocketWrapper genericSocketWrapper;
        /// <summary>
        /// Updated with Interlocked from the send callbacks, and public so the progress can be read
        /// from outside while sending.
        /// </summary>
        public long sentBytes;
        private readonly string serverName;
        private readonly int port;

        public ThroughputClient(string serverName, int port, long kbToSend, uint bufferSize)
        {
            this.kbToSend = kbToSend;          
            buffer = GetBuffer(bufferSize);

            this.serverName = serverName;
            this.port = port;
            this.state = State.WaitingForConnection;
        }

        public void Go()
        {
            ipEndPoint = NetUtils.ResolveHost(serverName, port);
            genericSocketWrapper = new TcpSocketWrapper(ipEndPoint, serverName);
            genericSocketWrapper.ConnectAsync(ipEndPoint, OnConnect);
        }

        private void OnConnect(ISocket socket, SocketError status)
        {
            if (!ValidateStatus(status, socket))
            {
                return;
            }
            state = State.ConnectedAndSending;
            Send();
        }

        private void Send()        
        {
            genericSocketWrapper.SendAsync(buffer, null, SendCompleted);
        }

        private void SendCompleted(ISocket sock, SocketError status, object cookie, int size)
        {
            bool statusOk = ValidateStatus(status, sock);
            // The full buffer length is added for each completion, before the status check,
            // whatever size the callback reports.
            Interlocked.Add(ref sentBytes, buffer.Length);
            if (!statusOk)
            {
                return;
            }
            // A kbToSend of -1 keeps sending until an error occurs. For example, with 130 KB and a
            // 66560-byte buffer, the target of 133120 bytes is reached after two sends, so the
            // loop stops there.
            if (kbToSend == -1 || Interlocked.Read(ref sentBytes) < kbToSend * 1024)
            {
                Send();
            }
            else
            {
                Shutdown(sock);
                state = State.Done;
            }
        }

        private static void Shutdown(ISocket sock)
        {
            sock.Shutdown();
            sock.Close();
            sock.Dispose();
        }

        private bool ValidateStatus(SocketError status, ISocket sock)
        {
            if (status != SocketError.Success)
            {
                if (sock.Connected)
                {
                    sock.Close();
                }
                // The reconnect runs as a queued work item, and state keeps its current value.
                ThreadUtils.QueueWorkItem(() => genericSocketWrapper.ConnectAsync(ipEndPoint, OnConnect));
                return false;
            }
            return true;
        }

        private static byte[] GetBuffer(ulong mtu)
        {
            // The buffer is filled with pseudo-random bytes seeded from the current millisecond,
            // and the uint size widens to ulong for the array length.
            var randomGenerator = new Random(DateTime.Now.Millisecond);
            var buffer = new byte[mtu];
            randomGenerator.NextBytes(buffer);
            return buffer;
        }
    }
}
