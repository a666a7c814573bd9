/*
 * Holds settings for a throughput test client; the constructor defaults the chunk size to 65*1024
 * = 66560 bytes, one client, and -1 for both transfer size and timeout.
 */
namespace Ralsalia.Agent.TransportThroughputTest
{
    public sealed class ClientParams
    {
        public string serverName;
        public int portNumber;
        public uint chunkSizeInBytes;
        public long kBtransferPerClient;
        public uint clientCount;
        public int maxTimeout;
        public ClientParams()
        {
            kBtransferPerClient = -1;
            chunkSizeInBytes = 65*1024;
            clientCount = 1;
            maxTimeout = -1;
        }
    }
}
