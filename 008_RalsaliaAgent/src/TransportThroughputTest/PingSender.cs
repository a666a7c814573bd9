using System.Net.NetworkInformation;
using System.Threading;
using Ralsalia.Common.Logger;

namespace Ralsalia.Agent.TransportThroughputTest
{
    /// <summary>
    /// Pings the server once per period, forever once started, and keeps the most recent reply; a
    /// ping that gets no reply within the period leaves the previous one in place.
    /// </summary>
    public class PingSender
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(PingSender));

        private readonly string host;
        private readonly int periodMs;
        private PingReply lastReply;

        public PingSender(string host, int periodMs)
        {
            this.host = host;
            this.periodMs = periodMs;
        }

        public void Go()
        {
            using (var ping = new Ping())
            {
                while (true)
                {
                    try
                    {
                        PingReply reply = ping.Send(host, periodMs);
                        if (reply.Status == IPStatus.Success)
                        {
                            lastReply = reply;
                        }
                    }
                    catch (PingException e)
                    {
                        logger.DebugFormat("Ping to {0} failed: {1}", host, e.Message);
                    }
                    Thread.Sleep(periodMs);
                }
            }
        }

        /// <summary>
        /// Null until the first reply has arrived.
        /// </summary>
        public PingReply GetLastReply()
        {
            return lastReply;
        }
    }
}
