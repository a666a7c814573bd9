using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Ralsalia.Agent.TransportThroughputTest;
using Xunit;

namespace Ralsalia.Agent.Tests
{
    public class ThroughputTests
    {
        [Fact]
        public void AClientSendsWholeBuffersUntilItsQuotaIsReachedAndThenIsDone()
        {
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            int port = ((IPEndPoint)server.LocalEndpoint).Port;
            long received = 0;
            var drain = new Thread(() =>
            {
                using (TcpClient connection = server.AcceptTcpClient())
                {
                    var buffer = new byte[8192];
                    int read;
                    while ((read = connection.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                    {
                        received += read;
                    }
                }
            });
            drain.Start();

            var client = new ThroughputClient("127.0.0.1", port, 130, 65 * 1024);
            client.Go();

            Assert.True(SpinWait.SpinUntil(() => client.state == ThroughputClient.State.Done, TimeSpan.FromSeconds(30)),
                        "the client never finished sending");
            Assert.True(drain.Join(TimeSpan.FromSeconds(30)));
            server.Stop();
            Assert.Equal(2 * 65 * 1024, client.sentBytes);
            Assert.Equal(2 * 65 * 1024, received);
        }
    }
}
