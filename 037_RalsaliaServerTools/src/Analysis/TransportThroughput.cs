/*
 * Runs the throughput tool: Main parses arguments, then either passes the client settings to
 * TransportThroughputClientLogic or starts a TCP server that counts incoming bytes. The server is
 * driven by callbacks. Go binds and starts an accept, and each accepted socket starts the next
 * accept and then its own receive loop. Each completed receive adds to a shared byte total that
 * drives periodic throughput output, while the main thread only sleeps to keep the process alive.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using Ralsalia.Agent.TransportThroughputTest;
using Ralsalia.Net.Transport;

namespace Ralsalia.Server.Tools.Analysis
{
    [DevTool("Networking", "EvteTo Mirage transport server and client for throghput testing")]
    public partial class TransportThroughput
    {
        #region Server Logic

        private sealed class ThroughputServer
        {
            /// <summary>
            /// MinValue marks that no data has arrived yet; the first completed receive replaces it
            /// with the start time used for the rate.
            /// </summary>
            private DateTime begin = DateTime.MinValue;
            private GenericSocketWrapper genericSocketWrapper;
            private long receivedBytes;
            private long numOfClients;
            /// <summary>
            /// Per-socket received totals, guarded by locking the dictionary itself.
            /// </summary>
            private readonly IDictionary<ISocket, UInt64> socketBytes = new Dictionary<ISocket, UInt64>();
            private readonly int port;

            public ThroughputServer(int port)
            {
                this.port = port;
            }

            public void Go()
            {
                genericSocketWrapper = new TcpSocketWrapper();
                // Listens on all local addresses with a backlog of 10 pending connections.
                genericSocketWrapper.BindAndListen(new IPEndPoint(IPAddress.Any, port), 10);
                Accept();
            }

            /// <summary>
            /// Accept completion handler: it throws on a failed status, wraps the raw socket, and
            /// posts the next accept before it starts reading, so new clients keep being accepted
            /// while this one is served.
            /// </summary>
            private void Accept(System.Net.Sockets.SocketError status, IRawSocket rawSocket)
            {
                ValidateStatus(status);

                ISocket newSocket = genericSocketWrapper.InitNewSocket(rawSocket);
                Interlocked.Increment(ref numOfClients);
                Console.WriteLine("Accepted new client ({0}): {1}", Interlocked.Read(ref numOfClients), newSocket);
                // The type must be exactly TcpSocketWrapper; a subclass also fails this check.
                if (typeof (TcpSocketWrapper) != newSocket.GetType())
                {
                    throw new ApplicationException();
                }
                Accept();

                // Each connection gets its own 64 KB buffer, passed as the cookie to ReceiveAsync
                // so ReceiveCompleted can reuse it for the next read.
                byte[] buffer = new byte[65536];

                Receive(newSocket, buffer);
            }

            private void Accept()
            {
                genericSocketWrapper.AcceptAsync(Accept);
            }

            private void Receive(ISocket newSocket, byte[] buffer)
            {
                newSocket.ReceiveAsync(buffer, buffer, ReceiveCompleted);
            }

            private void ReceiveCompleted(ISocket sock, System.Net.Sockets.SocketError status, object cookie, int size)
            {
                if (begin.Equals(DateTime.MinValue))
                {
                    begin = DateTime.UtcNow;
                }
                ValidateStatus(status);
                if (size == 0)
                {
                    // Zero bytes with success means the peer closed the connection.
                    sock.Close();
                    return;
                }
                byte[] buffer = (byte[]) cookie;

                UpdateReceivedBytes(size, sock);

                Receive(sock, buffer);
            }

            private void UpdateReceivedBytes(int size, ISocket sock)
            {
                // Progress prints only when the total crosses a multiple of 10 MiB (10,485,760
                // bytes): a total going from 10,400,000 to 10,500,000 bytes moves the quotient
                // from 0 to 1 and prints.
                long prevSize = Interlocked.Read(ref receivedBytes)/(long) (1024*10*1024);
                long total = Interlocked.Add(ref receivedBytes, size);
                long newSize = total/(long) (1024*10*1024);
                if (prevSize < newSize)
                {
                    // The rate is total KB divided by elapsed seconds; TimeSpan ticks are 100 ns,
                    // so dividing by 10^7 gives seconds. The leading carriage return overwrites
                    // the same console line.
                    Console.Write("\rThroughput={0:F2}KB/sec                  ",
                                  ((double) total/1024)/((DateTime.UtcNow - begin).Ticks/Math.Pow(10, 7)));
                }

                lock(socketBytes)
                {
                    UInt64 val;
                    if (!socketBytes.TryGetValue(sock, out val))
                    {
                        socketBytes[sock] = (UInt64) size;
                    }
                    else
                    {
                        socketBytes[sock] += (UInt64) size;
                    }
                }
            }

            private static void ValidateStatus(System.Net.Sockets.SocketError status)
            {
                if (System.Net.Sockets.SocketError.Success != status)
                {
                    throw new ApplicationException(string.Format("Status: {0}", status));
                }
            }
        }

        #endregion //Server Logic

        public static void Main(string[] args)
        {
            ArgsParser aparser = new ArgsParser(args);
            switch (aparser.opMode)
            {
                case ArgsParser.OpMode.ServerMode:
                    HandleServer(aparser);
                    break;
                case ArgsParser.OpMode.ClientMode:
                    TransportThroughputClientLogic.HandleClients(aparser.clientParams);
                    break;
            }
        }

        private static void HandleServer(ArgsParser aparser)
        {
            ThroughputServer server = new ThroughputServer(aparser.serverParams.portNumber);

            server.Go();
            Console.WriteLine("Server listening on port: {0} ...", aparser.serverParams.portNumber);
            // All work happens in socket callbacks, so the main thread blocks for about 24.8 days
            // to keep the process running.
            Thread.Sleep(int.MaxValue);
        }
    }
}
