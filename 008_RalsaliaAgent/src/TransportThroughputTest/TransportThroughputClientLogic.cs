/*
 * Runs the client side of a transport throughput test from the calling thread. A PingSender to the
 * server and one ThroughputClient per requested client are started as queued work items, and their
 * public state is then polled. The method waits in 500 ms steps until no client is still
 * WaitingForConnection. From then on, once a second, it prints a CSV row of total megabytes sent,
 * average and since-last-row throughput in KB/s, and the last ping round trip. It returns when
 * every client is Done or, unless maxTimeout is -1, once maxTimeout seconds have passed since the
 * start time.
 */
using System;
using System.Linq;
using Ralsalia.Net.Transport;
using System.Threading;
using System.Net.Sockets;
using Ralsalia.Common.Logger;

namespace Ralsalia.Agent.TransportThroughputTest
{
    public static class TransportThroughputClientLogic
    {
        public static void HandleClients(ClientParams clientParams)
        {
            // pinger
            PingSender pingSender = new PingSender(clientParams.serverName, 5000);
            Common.ThreadUtils.QueueWorkItem(delegate() { pingSender.Go(); });

            // Handle clients:
            var clients = new ThroughputClient[clientParams.clientCount];
            for (int i = 0; i < clientParams.clientCount; i++)
            {
                clients[i] = new ThroughputClient(clientParams.serverName, clientParams.portNumber, 
                    clientParams.kBtransferPerClient, clientParams.chunkSizeInBytes);
                // A fresh copy is taken each iteration because a for loop shares one i among all
                // the delegates, which could then see a later value, even clientCount.
                int clientNumber = i;
                Common.ThreadUtils.QueueWorkItem(delegate() { clients[clientNumber].Go(); });
            }

            Console.WriteLine("Connecting clients to server: {0}:{1} ...", clientParams.serverName, clientParams.portNumber);
            while (clients.Any(client => client.state == ThroughputClient.State.WaitingForConnection))
            {
                Thread.Sleep(500);
            }
            long PrevTotalSent = 0;
            DateTime PrevTimestamp = DateTime.Now;
            DateTime StartTimestamp = PrevTimestamp;
            Console.WriteLine("Time, TotalSent(MB), Overall throughput (KB/s), Inst throughput (KB/s), Latency (ms)");
            while (clients.Any(client => client.state != ThroughputClient.State.Done))
            {
                Thread.Sleep(1000);
                long totalSent = clients.Sum(client => client.sentBytes);
                DateTime currTimestamp = DateTime.Now;
                if (clientParams.maxTimeout != -1)
                {
                    TimeSpan Duration = currTimestamp.Subtract(StartTimestamp);
                    if (Duration.TotalSeconds >= clientParams.maxTimeout)
                        break;
                }
                System.Net.NetworkInformation.PingReply reply  = pingSender.GetLastReply();                
                // With 10485760 bytes sent 20 s after start and 2097152 of them in the last 2 s,
                // the row shows 10 MB, 512.0 KB/s overall and 1024.0 KB/s instantaneous.
                Console.WriteLine("{0}, {1:F0}, {2:F1}, {3:F1}, {4}", currTimestamp.ToString("M/d/yy H:mm:ss"), totalSent / 1024.0 / 1024.0,
                                  totalSent / currTimestamp.Subtract(StartTimestamp).TotalSeconds / 1024.0, 
                                  (totalSent - PrevTotalSent) / currTimestamp.Subtract(PrevTimestamp).TotalSeconds / 1024.0, 
                                  (reply == null? "N/A" : reply.RoundtripTime.ToString()));
                PrevTotalSent = totalSent;
                PrevTimestamp = currTimestamp;
            }


        }
    }
}
